/*
 * Defines the logging engine's small immutable data records, a factory for its reader and writer
 * interfaces, a helper for joining or owning a SQLite transaction, and a reader over one long-term
 * SQLite database. LongTermDataReader creates a single connection when it is constructed and every
 * method uses that connection until Dispose. It reads and writes a pointer to the current archive
 * database, a progress record for an archival run, and an oldest end date. It also streams and
 * deletes rows whose time column falls inside a window, including parent rows together with their
 * child rows. All times are stored as Int64 DateTime ticks and read back the same way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.IO;

using TELRAVIK.VLM.DatabaseCommon;

namespace TELRAVIK.VLM.LoggingEngine
{
    /// <summary>
    /// Progress of an archival run: the time window being archived and the last stage that
    /// finished, persisted as a single row in CurrentArchivalState.
    /// </summary>
    internal class ArchiveState
    {
        public ArchiveState(DateTime startTime, DateTime endTime, State lastCompletedState)
        {
            StartTime = startTime;
            EndTime = endTime;
            LastCompletedState = lastCompletedState;
        }

        /// <summary>
        /// Column order must match the SELECT in GetLastCompletedArchivalState: begin ticks, end
        /// ticks, then the stage as a byte. For example, a stage byte of 1 maps to BeforeDelete,
        /// because the members are numbered from 0.
        /// </summary>
        public ArchiveState(IDataRecord row) : this(new DateTime(row.GetInt64(0)), new DateTime(row.GetInt64(1)), (State)row.GetByte(2)) { }

        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        public State LastCompletedState { get; private set; }

        /// <summary>
        /// The numeric values are persisted in LastFinishedStage, so reordering or inserting
        /// members would change the meaning of rows already stored.
        /// </summary>
        public enum State : byte
        {
            BeforeCopy,
            BeforeDelete
        }
    }

    /// <summary>
    /// Immutable record of a detached package; the expiration date, reconnect time and reconnect
    /// reason are all optional and may be null.
    /// </summary>
    public class DetachedPackageInfo
    {
        public DetachedPackageInfo(string packageName, string clientName, bool isUser, DateTime? expirationDate,
               bool isHomeLicense, string hostIdLockedTo, DateTime creationTime, DateTime? reconnectTime,
               DetachedPackageEndSource? reconnectReason)
        {
            PackageName = packageName;
            ClientName = clientName;
            IsUser = isUser;
            ExpirationDate = expirationDate;
            IsHomeLicense = isHomeLicense;
            HostIdLockedTo = hostIdLockedTo;
            CreationTime = creationTime;
            ReconnectTime = reconnectTime;
            ReconnectReason = reconnectReason;
        }

        public string PackageName { get; private set; }
        public string ClientName { get; private set; }
        public bool IsUser { get; private set; }
        public DateTime? ExpirationDate { get; private set; }
        public bool IsHomeLicense { get; private set; }
        public string HostIdLockedTo { get; private set; }
        public DateTime CreationTime { get; private set; }
        public DateTime? ReconnectTime { get; private set; }
        public DetachedPackageEndSource? ReconnectReason { get; private set; }
    }

    public class PermissionAssignment
    {
        public PermissionAssignment(string packageName, string clientName, bool isUser)
        {
            PackageName = packageName;
            ClientName = clientName;
            IsUser = isUser;
        }

        public string PackageName { get; private set; }
        public string ClientName { get; private set; }
        public bool IsUser { get; private set; }
    }

    /// <summary>
    /// Lets a method either join a caller's transaction or start its own. Commit and Dispose act
    /// only on a transaction this object began itself; a passed-in transaction is left to its owner
    /// to commit and dispose.
    /// </summary>
    internal sealed class SmartTransaction : IDisposable
    {
        private readonly SQLiteTransaction transaction;
        private readonly bool local;

        public SmartTransaction(SQLiteConnection connection, Transaction transaction)
        {
            // A non-null transaction must actually be a SQLiteTransaction, or the cast below
            // throws InvalidCastException.
            if (transaction == null)
            {
                local = true;
                this.transaction = connection.BeginTransaction();
            }
            else
            {
                local = false;
                this.transaction = (SQLiteTransaction)transaction;
            }
        }

        /// <summary>
        /// Allows a SmartTransaction to be assigned wherever a SQLiteTransaction is expected, for
        /// example to a command's Transaction property; a null SmartTransaction converts to null.
        /// </summary>
        public static implicit operator SQLiteTransaction(SmartTransaction transaction)
        {
            return ToSqliteTransaction(transaction);
        }

        public static SQLiteTransaction ToSqliteTransaction(SmartTransaction transaction)
        {
            return transaction == null ? null : transaction.transaction;
        }

        /// <summary>
        /// Call this after the work succeeds. If Dispose runs on a local transaction that was never
        /// committed, the SQLite transaction is disposed uncommitted and its changes are rolled
        /// back.
        /// </summary>
        public void CommitIfLocal()
        {
            if (local) transaction.Commit();
        }

        public void Dispose()
        {
            if (local) transaction.Dispose();
        }
    }

    public class ClientAssociationViaCheckout
    {
        public ClientAssociationViaCheckout(string packageName, string username, string computerName)
        {
            PackageName = packageName;
            Username = username;
            ComputerName = computerName;
        }

        public string PackageName { get; private set; }
        public string Username { get; private set; }
        public string ComputerName { get; private set; }
    }

    /// <summary>
    /// The custom field values are copied into a new list, so later changes to the source sequence
    /// do not affect the client; a null sequence makes ToList throw.
    /// </summary>
    public class Client
    {
        public Client(string name, bool isUser, string computerId, IEnumerable<CustomFieldValue> customFieldValues)
        {
            Name = name;
            IsUser = isUser;
            ComputerId = computerId;
            CustomFieldValues = customFieldValues.ToList();
        }

        public string Name { get; private set; }
        public bool IsUser { get; private set; }
        public string ComputerId { get; private set; }
        public IList<CustomFieldValue> CustomFieldValues { get; private set; }
    }

    public class ClientEvent
    {
        public ClientEvent(DateTime time, string clientName)
        {
            Time = time;
            ClientName = clientName;
        }

        public DateTime Time { get; private set; }
        public string ClientName { get; private set; }
    }

    public class ClientInfo
    {
        public ClientInfo(string username, string flexComputerName, string computerName)
        {
            Username = username;
            FlexComputerName = flexComputerName;
            ComputerName = computerName;
        }
        public string Username { get; private set; }
        public string FlexComputerName { get; private set; }
        public string ComputerName { get; private set; }
    }

    public class ComponentCheckInOrOutEvent
    {
        public ComponentCheckInOrOutEvent(string componentName, string componentVersion, string packageName, string packageVersion,
            string username, string computerName, DateTime eventTime, bool isCheckout)
        {
            ComponentName = componentName;
            ComponentVersion = componentVersion;
            PackageName = packageName;
            PackageVersion = packageVersion;
            Username = username;
            ComputerName = computerName;
            EventTime = eventTime;
            IsCheckout = isCheckout;
        }
        public string ComponentName { get; private set; }
        public string ComponentVersion { get; private set; }
        public string PackageName { get; private set; }
        public string PackageVersion { get; private set; }
        public string Username { get; private set; }
        public string ComputerName { get; private set; }
        public DateTime EventTime { get; private set; }
        public bool IsCheckout { get; private set; }
    }

    public class ContractInfo
    {
        public ContractInfo(string serviceId, DateTime startTime, DateTime? endTime)
        {
            ServiceId = serviceId;
            StartTime = startTime;
            EndTime = endTime;
        }

        public string ServiceId { get; private set; }
        public DateTime StartTime { get; private set; }
        public DateTime? EndTime { get; private set; }
    }

    public class CustomFieldInfo
    {
        public CustomFieldInfo(int id, string name, SpecialCustomField specialCustomField)
        {
            Id = id;
            Name = name;
            SpecialCustomField = specialCustomField;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public SpecialCustomField SpecialCustomField { get; private set; }
    }

    public class CustomFieldValue
    {
        public CustomFieldValue(int id, string value)
        {
            Id = id;
            Value = value;
        }

        public int Id { get; private set; }
        public string Value { get; private set; }
    }

    public class IntervalHours
    {
        public IntervalHours(DateTime intervalStartDate, double hours)
        {
            IntervalStartDate = intervalStartDate;
            Hours = hours;
        }

        public DateTime IntervalStartDate { get; private set; }
        public double Hours { get; private set; }
    }

    public class LicenseInfo
    {
        public LicenseInfo(string packageName, string displayName, LicenseModel licenseModel, string serialNumber)
        {
            PackageName = packageName;
            DisplayName = displayName;
            LicenseModel = licenseModel;
            SerialNumber = serialNumber;
        }

        public string PackageName { get; private set; }
        public string DisplayName { get; private set; }
        public LicenseModel LicenseModel { get; private set; }
        public string SerialNumber { get; private set; }
    }

    /// <summary>
    /// Builds the engine's public interfaces from its internal implementations; each overload
    /// without a path passes null as the file path.
    /// </summary>
    public static class LoggingFactory
    {
        public static IServerDataWriter CreateServerDataWriter()
        {
            return new ServerDataWriter();
        }

        public static IApplicationDataWriter CreateApplicationDataWriter(string filePath)
        {
            return new ApplicationDataWriter(filePath);
        }

        public static IApplicationDataWriter CreateApplicationDataWriter()
        {
            return CreateApplicationDataWriter(null);
        }

        /// <summary>
        /// Runs the database upgrade before the writer is constructed, so the writer opens files
        /// that have already been upgraded from the given version.
        /// </summary>
        public static IApplicationDataWriter UpgradeApplicationDataWriterFrom(Version upgradeFrom, string filePath)
        {
            SQLiteUtils.UpgradeAllDatabases(upgradeFrom, filePath);
            return new ApplicationDataWriter(filePath);
        }

        public static IApplicationDataWriter UpgradeApplicationDataWriterFrom(Version upgradeFrom)
        {
            return UpgradeApplicationDataWriterFrom(upgradeFrom, null);
        }

        public static IAgreementLogGenerator CreateAgreementLogGenerator()
        {
            return new AgreementLogGenerator();
        }

        public static IUsageDataReader CreateUsageDataReader()
        {
            return new UsageDataReader();
        }

        public static IAgreementDataReader CreateAgreementDataReader(string filePath)
        {
            return new AgreementDataReader(filePath);
        }
    }

    /// <summary>
    /// Owns one SQLiteConnection that all of its methods share. Write methods either begin their
    /// own transaction or run inside one the caller supplies, and enumerating methods hold a reader
    /// open on that same connection.
    /// </summary>
    internal sealed class LongTermDataReader : IDisposable
    {
        private readonly SQLiteConnection connection;
        private readonly string filePath;

        public LongTermDataReader(string filePath)
        {
            this.filePath = filePath;
            // The connection is created once here and kept until Dispose.
            connection = SQLiteUtils.GetNewConnection(this.filePath);
        }

        public string FilePath { get { return filePath; } }

        /// <summary>
        /// The returned transaction belongs to this reader's connection. Callers pass it to
        /// SetOldestEndDate, RemoveTableData and RemoveParentAndChildTableData so those changes
        /// form one unit, and the caller must commit and dispose it.
        /// </summary>
        public SQLiteTransaction BeginTransaction()
        {
            return connection.BeginTransaction();
        }

        /// <summary>
        /// The pointer is a KnownValue row whose Value holds a LinkedDatabase GUID. Because of the
        /// inner join, a missing row on either side returns null; more than one match makes
        /// SingleOrDefault throw.
        /// </summary>
        public ArchiveDatabaseInfo GetCurrentArchivalDatabase()
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT LinkedDatabase.LinkedDatabase_GUID, LinkedDatabase.NewestEndDateInDatabase, LinkedDatabase.Filename
                                    FROM KnownValue
                                         INNER JOIN LinkedDatabase ON LinkedDatabase.LinkedDatabase_GUID = KnownValue.Value
                                    WHERE KnownValue.KnownValue_GUID = @CurrentArchiveDatabaseKnownValue";
                cmd.Parameters.Add("@CurrentArchiveDatabaseKnownValue", DbType.String).Value = KnownValues.CurrentArchiveDatabase;

                // Each row is turned into an ArchiveDatabaseInfo together with this reader's own
                // database file name.
                return cmd.ExecuteReaderAsEnumerator(item => new ArchiveDatabaseInfo(item, connection.FileName)).SingleOrDefault();                
            }
        }

        /// <summary>
        /// Updates the pointer and the linked-database row in one transaction, so both change
        /// together. An exception before Commit disposes the transaction uncommitted, and neither
        /// change is kept.
        /// </summary>
        public void SetCurrentArchivalDatabase(ArchiveDatabaseInfo databaseInfo)
        {
            using (var cmdKnownValue = connection.CreateCommand())
            using (var cmdLinkedDatabase = connection.CreateCommand())
            using (var transaction = connection.BeginTransaction())
            {
                cmdKnownValue.Transaction = transaction;
                cmdLinkedDatabase.Transaction = transaction;

                // UpdateKnownValue prepares the command text and the @ID and @Value parameters;
                // this method only fills in their values.
                SqliteCommonCommands.UpdateKnownValue(cmdKnownValue);
                cmdKnownValue.Parameters["@ID"].Value = KnownValues.CurrentArchiveDatabase;
                cmdKnownValue.Parameters["@Value"].Value = databaseInfo.Id;
                cmdKnownValue.ExecuteNonQuery();

                cmdLinkedDatabase.CommandText = @"UPDATE LinkedDatabase
                                                  SET NewestEndDateInDatabase = @NewestEndDateInDatabase
                                                  WHERE LinkedDatabase_GUID = @ID";
                cmdLinkedDatabase.Parameters.Add("@NewestEndDateInDatabase", DbType.Int64).Value = databaseInfo.NewestEndDate.Ticks;
                cmdLinkedDatabase.Parameters.Add("@ID", DbType.String).Value = databaseInfo.Id;
                // This is an update-then-insert. If the update affects no row, the GUID is not
                // stored yet, so the row is inserted. The @Filename parameter is added only on
                // this path and holds just the file name part: for example, a FilePath of
                // C:\data\archive1.db stores archive1.db.
                if (cmdLinkedDatabase.ExecuteNonQuery() != 1)
                {
                    // It's not in the database yet, so insert it
                    cmdLinkedDatabase.CommandText = @"INSERT INTO LinkedDatabase (LinkedDatabase_GUID, NewestEndDateInDatabase, Filename)
                                                      VALUES (@ID, @NewestEndDateInDatabase, @Filename)";
                    cmdLinkedDatabase.Parameters.Add("@Filename", DbType.String, 256).Value = Path.GetFileName(databaseInfo.FilePath);
                    cmdLinkedDatabase.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Runs without a transaction and has no insert fallback, so an id that matches no row
        /// changes nothing.
        /// </summary>
        public void UpdateLinkedDatabaseEndTime(Guid databaseId, DateTime newestEndDate)
        {
            using (var cmdLinkedDatabase = connection.CreateCommand())
            {
                cmdLinkedDatabase.CommandText = @"UPDATE LinkedDatabase
                                    SET NewestEndDateInDatabase = @NewestEndDateInDatabase
                                    WHERE LinkedDatabase_GUID = @ID";
                cmdLinkedDatabase.Parameters.Add("@NewestEndDateInDatabase", DbType.Int64).Value = newestEndDate.Ticks;
                cmdLinkedDatabase.Parameters.Add("@ID", DbType.String).Value = databaseId;
                cmdLinkedDatabase.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes only the LinkedDatabase row and leaves the KnownValue pointer untouched. If the
        /// pointer referred to this id, GetCurrentArchivalDatabase then returns null because its
        /// inner join finds no match.
        /// </summary>
        public void RemoveLinkedDatabase(Guid databaseId)
        {
            using (var cmdLinkedDatabase = connection.CreateCommand())
            {
                cmdLinkedDatabase.CommandText = @"DELETE FROM LinkedDatabase
                                    WHERE LinkedDatabase_GUID = @ID";
                cmdLinkedDatabase.Parameters.Add("@ID", DbType.String).Value = databaseId;
                cmdLinkedDatabase.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when no progress row exists, which is the state
        /// SetLastCompletedArchivalState(null) leaves behind.
        /// </summary>
        public ArchiveState GetLastCompletedArchivalState()
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"SELECT BeginDateTime, EndDateTime, LastFinishedStage
                                    FROM CurrentArchivalState
                                    WHERE CurrentArchivalState_GUID = @ID";
                cmd.Parameters.Add("@ID", DbType.String).Value = KnownValues.CurrentArchivalState;

                return cmd.ExecuteReaderAsEnumerator(item => new ArchiveState(item)).SingleOrDefault();
            }
        }

        /// <summary>
        /// Passing null deletes the progress row; otherwise the row is updated, or inserted if
        /// missing. All of this happens in one transaction and is keyed on a single fixed id, so
        /// this method keeps at most one such row.
        /// </summary>
        public void SetLastCompletedArchivalState(ArchiveState lastCompletedState)
        {
            using (var cmd = connection.CreateCommand())
            using (var transaction = connection.BeginTransaction())
            {
                cmd.Transaction = transaction;
                cmd.Parameters.Add("@ID", DbType.String).Value = KnownValues.CurrentArchivalState;
                if (lastCompletedState == null)
                {
                    cmd.CommandText = @"DELETE FROM CurrentArchivalState
                                        WHERE CurrentArchivalState_GUID = @ID";
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    cmd.CommandText = @"UPDATE CurrentArchivalState
                                        SET BeginDateTime = @BeginDateTime, EndDateTime = @EndDateTime, LastFinishedStage = @LastFinishedStage
                                        WHERE CurrentArchivalState_GUID = @ID";
                    cmd.Parameters.Add("@BeginDateTime", DbType.Int64).Value = lastCompletedState.StartTime.Ticks;
                    cmd.Parameters.Add("@EndDateTime", DbType.Int64).Value = lastCompletedState.EndTime.Ticks;
                    // The enum goes in as an Int64 parameter, while the ArchiveState constructor
                    // reads it back with GetByte.
                    cmd.Parameters.Add("@LastFinishedStage", DbType.Int64).Value = lastCompletedState.LastCompletedState;

                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        cmd.CommandText = @"INSERT INTO CurrentArchivalState (CurrentArchivalState_GUID, BeginDateTime, EndDateTime, LastFinishedStage)
                                            VALUES (@ID, @BeginDateTime, @EndDateTime, @LastFinishedStage)";
                        cmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// The UPDATE has no WHERE clause, so it sets the value on every DatabaseInfo row. It runs
        /// inside the caller's transaction, which may be null.
        /// </summary>
        public void SetOldestEndDate(DateTime oldestEndDate, SQLiteTransaction transaction)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "UPDATE DatabaseInfo SET OldestEndDateInDatabase = @OldestEndDateInDatabase";
                cmd.Parameters.Add("@OldestEndDateInDatabase", DbType.Int64).Value = oldestEndDate.Ticks;
                cmd.ExecuteNonQuery();
            }
        }

        public DateTime GetOldestEndDate()
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT OldestEndDateInDatabase FROM DatabaseInfo";
                // The scalar is parsed from its string form as ticks. If DatabaseInfo has no row,
                // ExecuteScalar returns null and this line throws.
                return new DateTime(long.Parse(cmd.ExecuteScalar().ToString()));
            }
        }

        /// <summary>
        /// This is an iterator, so the query runs on the first MoveNext, not when the method is
        /// called. The same reader object is yielded for every row, so a record is only valid until
        /// the enumeration advances, and values must be copied out first. The command and reader
        /// are disposed when enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<IDataRecord> GetTableData(string tableName)
        {
            using (var cmd = connection.CreateCommand())
            {
                // Table and column names are placed into the SQL text with FormatString because
                // SQL parameters can bind only values.
                cmd.CommandText = SQLiteUtils.FormatString("SELECT * FROM {0}", tableName);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        yield return reader;
                }
            }
        }

        public IEnumerable<IDataRecord> GetTableData(string tableName, string timeColumnName, string constraint, DateTime startTime, DateTime endTime)
        {
            using (var cmd = connection.CreateCommand())
            {
                // The window is half-open: start is inclusive and end is exclusive. For example, a
                // start of 100 ticks and an end of 200 ticks selects rows at 100 through 199. The
                // constraint is raw SQL; null becomes 1 = 1, so only the time filter applies.
                cmd.CommandText = SQLiteUtils.FormatString("SELECT * FROM {0} WHERE {1} < @EndTime AND {1} >= @StartTime AND {2}", tableName, timeColumnName, constraint ?? "1 = 1");
                cmd.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                cmd.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        yield return reader;
                }
            }

        }

        /// <summary>
        /// Lazily pairs each parent row in the time window with the rows of childTable whose key
        /// column equals the parent's first column. That means the parent table's key has to be its
        /// first column.
        /// </summary>
        public IEnumerable<Tuple<IDataRecord, IEnumerable<IDataRecord>>> GetParentAndChildTableData(string parentTableName, string timeColumnName,
            string childTable, string keyColumnName, DateTime startTime, DateTime endTime)
        {
            using (var cmdParent = connection.CreateCommand())
            using (var cmdChild = connection.CreateCommand())
            {
                cmdParent.CommandText = SQLiteUtils.FormatString("SELECT * FROM {0} WHERE {1} < @EndTime AND {1} >= @StartTime", parentTableName, timeColumnName);
                cmdParent.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                cmdParent.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;

                cmdChild.CommandText = SQLiteUtils.FormatString("SELECT * FROM {0} WHERE {1} = @ParentKey", childTable, keyColumnName);
                // Only this parameter changes between parents, so the statement is prepared once
                // and @ParentKey is rebound on each iteration.
                cmdChild.Parameters.Add("@ParentKey", DbType.String);
                cmdChild.Prepare();

                foreach (var parent in cmdParent.ExecuteReaderAsEnumerator())
                {
                    cmdChild.Parameters["@ParentKey"].Value = parent[0];
                    // cmdChild is reused for every parent, and the next iteration rebinds its key.
                    // Consume each children sequence before moving on to the next parent.
                    var children = cmdChild.ExecuteReaderAsEnumerator();

                    yield return new Tuple<IDataRecord, IEnumerable<IDataRecord>>(parent, children);
                }
            }
        }

        /// <summary>
        /// Uses the same half-open window and the same null-constraint default as GetTableData.
        /// Called with the same arguments, it removes what that method read, inside the caller's
        /// transaction.
        /// </summary>
        public void RemoveTableData(string tableName, string timeColumnName, string constraint,
            DateTime startTime, DateTime endTime, SQLiteTransaction transaction)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = SQLiteUtils.FormatString("DELETE FROM {0} WHERE {1} < @EndTime AND {1} >= @StartTime AND {2}", tableName, timeColumnName, constraint ?? "1 = 1");
                cmd.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                cmd.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes children first, one parent key at a time, and then the parents with a single
        /// statement. Deleting the parents first would remove the keys the select needs to find
        /// their children. Both tables must use keyColumnName for the key.
        /// </summary>
        public void RemoveParentAndChildTableData(string parentTableName, string timeColumnName,
            string childTable, string keyColumnName, DateTime startTime, DateTime endTime, SQLiteTransaction transaction)
        {
            using (var cmdParent = connection.CreateCommand())
            using (var cmdDeleteParents = connection.CreateCommand())
            using (var cmdDeleteChildren = connection.CreateCommand())
            {
                cmdParent.Transaction = transaction;
                cmdDeleteParents.Transaction = transaction;
                cmdDeleteChildren.Transaction = transaction;

                cmdParent.CommandText = SQLiteUtils.FormatString("SELECT {0} FROM {1} WHERE {2} < @EndTime AND {2} >= @StartTime", keyColumnName, parentTableName, timeColumnName);
                cmdParent.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                cmdParent.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;

                cmdDeleteParents.CommandText = SQLiteUtils.FormatString("DELETE FROM {0} WHERE {1} < @EndTime AND {1} >= @StartTime", parentTableName, timeColumnName);
                cmdDeleteParents.Parameters.Add("@StartTime", DbType.Int64).Value = startTime.Ticks;
                cmdDeleteParents.Parameters.Add("@EndTime", DbType.Int64).Value = endTime.Ticks;

                cmdDeleteChildren.CommandText = SQLiteUtils.FormatString("DELETE FROM {0} WHERE {1} = @ParentKey", childTable, keyColumnName);
                cmdDeleteChildren.Parameters.Add("@ParentKey", DbType.String);
                cmdDeleteChildren.Prepare();

                // The parent keys are read through the same transaction that is deleting the
                // children.
                foreach (var parent in cmdParent.ExecuteReaderAsEnumerator())
                {
                    cmdDeleteChildren.Parameters["@ParentKey"].Value = parent[0];
                    cmdDeleteChildren.ExecuteNonQuery();
                }

                // Uses the same window as the select, so it removes the same parent rows the loop
                // visited.
                cmdDeleteParents.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Disposes the shared connection. Any transaction begun from BeginTransaction and any
        /// unfinished enumeration should be completed before this call.
        /// </summary>
        public void Dispose()
        {
            connection.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
