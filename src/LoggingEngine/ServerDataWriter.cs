/*
 * Records license checkout activity in a SQLite database, with one worker thread that owns the
 * connection and every prepared command. Public methods record the current UTC time on the
 * caller's thread, then wrap the work in a delegate and put it on a blocking queue. The worker
 * runs the delegates one at a time, in the order they were added. Read methods use
 * QueueActionAndWait to block until the worker has produced the value. Rows in CheckoutCurrent are
 * tagged with a per-instance session GUID, which lets CleanupStaleCheckouts tell this instance's
 * rows apart from rows left by earlier instances. Dispose closes the queue, and the worker then
 * runs what is left, disposes the connection and exits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Threading;
using TELRAVIK.VLM.DatabaseCommon;

namespace TELRAVIK.VLM.LoggingEngine
{
    /// <summary>
    /// Turns each public call into a delegate run on the worker thread. The only fields touched
    /// from callers' threads are the queue and the readonly session GUID, so the SQLite objects are
    /// never used by two threads at once.
    /// </summary>
    internal sealed class ServerDataWriter : IServerDataWriter, IDisposable
    {
        /// <summary>
        /// Checkout result codes that ShouldWriteDeniedCheckout reports as unexpected and never
        /// writes to CheckoutDuration.
        /// </summary>
        private const int FlexErrorNotOnIncludeList = -39;
        private const int FlexErrorAllLicensesReserved = -101;

        /// <summary>
        /// Window used twice by ShouldWriteDeniedCheckout: as the minimum gap between two denied
        /// rows for the same key, and as the age after which cached keys are dropped.
        /// </summary>
        private static readonly TimeSpan DeniedCheckoutFilterInterval = new TimeSpan(hours: 0, minutes: 5, seconds: 0);
        /// <summary>
        /// A new value for each instance, written into ServerSession_GUID of every row this
        /// instance inserts or confirms in CheckoutCurrent. Any row carrying a different value
        /// therefore came from an earlier instance.
        /// </summary>
        private readonly Guid serverSession = Guid.NewGuid();
        /// <summary>
        /// Backed by a ConcurrentQueue, so the worker takes delegates in FIFO order. Callers on any
        /// thread may add to it until Dispose calls CompleteAdding.
        /// </summary>
        private readonly BlockingCollection<Action> workQueue = new BlockingCollection<Action>(new ConcurrentQueue<Action>());
        /// <summary>
        /// Last recorded denial time per (package, username, flex computer name, result code). It
        /// is read and written only from delegates running on the worker thread, so it needs no
        /// lock.
        /// </summary>
        private readonly Dictionary<Tuple<string, string, string, int>, DateTime> recentlyDeniedCheckouts = new Dictionary<Tuple<string, string, string, int>, DateTime>();

        /// <summary>
        /// Set at construction, so the first purge of recentlyDeniedCheckouts cannot run until the
        /// filter interval has passed.
        /// </summary>
        private DateTime lastDeniedCleanUp = DateTime.UtcNow;
        /// <summary>
        /// Assigned on the worker thread once the connection exists. Until then it is null, and
        /// ArchiveDataIfNeeded's catch block relies on it having been set.
        /// </summary>
        private ErrorLogger errorLogger;

        // This class is not thread-safe! Only access these fields from the worker thread.
        private SQLiteConnection connection;
        private SQLiteCommand cmdReadStaleCheckouts;
        private SQLiteCommand cmdDeleteStaleCheckouts;
        private SQLiteCommand cmdInsertCheckoutCurrent;
        private SQLiteCommand cmdUpdateCheckoutCurrent;
        private SQLiteCommand cmdReadUnconfirmedCheckout;
        private SQLiteCommand cmdDeleteCheckoutCurrent;
        private SQLiteCommand cmdInsertDeniedCheckouts;
        private SQLiteCommand cmdReadCurrentCheckout;
        private SQLiteCommand cmdUpdateConfirmCurrentCheckout;
        private SQLiteCommand cmdInsertComponentCheckout;
        private SQLiteCommand cmdInsertDisconnectCheckout;
        private SQLiteCommand cmdDeleteCurrentDisconnectCheckout;
        private SQLiteCommand cmdInsertCheckoutDuration;
        private SQLiteCommand cmdReadDetachedPackageCurrent;
        private SQLiteCommand cmdInsertCheckoutCurrentViaDisconnection;
        private SQLiteCommand cmdReadFileDatastore;
        private SQLiteCommand cmdReadEvent;
        private SQLiteCommand cmdUpdateEvent;
        private SQLiteCommand cmdInsertEvent;

        /// <summary>
        /// Makes sure the primary database file exists before the worker opens its connection. Then
        /// it starts the worker and returns without waiting for it. Calls made straight after
        /// construction are queued and run once the worker has prepared its commands.
        /// </summary>
        public ServerDataWriter()
        {
            // Runs before any database or thread work, so if this check throws, nothing is
            // created.
            CallerVerification.ThrowIfCallingAssemblyIsNotLicensing();

            if (!SQLiteUtils.IsPrimaryDatabaseExists)
            {
                SQLiteUtils.CreateEmptyPrimaryDatabase();
            }

            // IsBackground is left at its default of false, so this is a foreground thread and
            // keeps running until Dispose lets the queue drain.
            var workerThread = new Thread(WorkerThreadEntryPoint);
            workerThread.SetApartmentState(ApartmentState.MTA);
            workerThread.Name = "Logging Worker Thread";
            workerThread.Start();
        }

        /// <summary>
        /// Blocks the caller until the worker has read the vendor daemon configuration row. The
        /// result is null when the scalar is missing or is not a string.
        /// </summary>
        public string GetVendorDaemonConfigXml()
        {
            // Runs on the worker, because cmdReadFileDatastore and its parameters may only be used
            // there.
            Func<string> function = delegate
            {
                cmdReadFileDatastore.Parameters["@ID"].Value = KnownValues.VendorDaemonConfig;
                return cmdReadFileDatastore.ExecuteScalar() as string;
            };

            return QueueActionAndWait(function);
        }

        /// <summary>
        /// Fire-and-forget. Confirmed checkouts left by other sessions are checked in as software
        /// checkins, then all remaining rows from other sessions are deleted.
        /// </summary>
        public void CleanupStaleCheckouts()
        {
            // Captured on the caller's thread, so the checkin time recorded is the moment of the
            // request, not the moment the queued delegate runs.
            var time = DateTime.UtcNow;
            Action action = delegate
            {
                cmdReadStaleCheckouts.Parameters["@ServerSession"].Value = serverSession;
                // Only confirmed rows from other sessions are returned, so unconfirmed leftovers
                // get no CheckoutDuration row. They are removed by the delete below.
                IEnumerable<Tuple<string, string, string>> checkouts = cmdReadStaleCheckouts.ExecuteReaderAsEnumerator(row => new Tuple<string, string, string>(row.GetString(0), row.GetString(1), row.GetString(2)));
                foreach (var checkout in checkouts)
                {
                    // CheckinPackage opens its own transaction for each triple. If the same
                    // package, user and computer appear more than once, the first call already
                    // handles every matching CheckoutCurrent row.
                    CheckinPackage(checkout.Item1, checkout.Item2, checkout.Item3, SQLiteUtils.CheckinSource.Software, time);
                }

                // Deletes every row from other sessions, confirmed or not. It runs after the loop,
                // so the checkins above can still read the rows they need.
                cmdDeleteStaleCheckouts.Parameters["@ServerSession"].Value = serverSession;
                cmdDeleteStaleCheckouts.ExecuteNonQuery();
            };

            QueueAction(action);
        }

        /// <summary>
        /// Records an unconfirmed checkout request. Either a new CheckoutCurrent row is inserted,
        /// or the existing unconfirmed row for the same package, user and flex computer is
        /// refreshed. Any later CheckoutComponent or CheckoutFailed call for the same triple is
        /// queued behind this one, so it sees the row.
        /// </summary>
        public void CheckoutAttempt(string packageName, string packageVersion, ClientInfo clientInfo)
        {
            // Taken before queuing, so a long queue does not push the stored CheckoutTime later.
            var time = DateTime.UtcNow;
            Action action = delegate
            {
                // Try to send an INSERT. If we get a conflict we'll follow up with an UPDATE
                cmdInsertCheckoutCurrent.Parameters["@Checkout_GUID"].Value = Guid.NewGuid().ToString();
                cmdInsertCheckoutCurrent.Parameters["@PackageName"].Value = packageName;
                cmdInsertCheckoutCurrent.Parameters["@PackageVersion"].Value = packageVersion;
                cmdInsertCheckoutCurrent.Parameters["@Username"].Value = clientInfo.Username;
                cmdInsertCheckoutCurrent.Parameters["@FlexComputerName"].Value = clientInfo.FlexComputerName;
                cmdInsertCheckoutCurrent.Parameters["@ComputerName"].Value = clientInfo.ComputerName;
                cmdInsertCheckoutCurrent.Parameters["@Now"].Value = time.Ticks;
                cmdInsertCheckoutCurrent.Parameters["@ServerSession"].Value = serverSession;
                // Constraint violations are swallowed here, so a duplicate row is treated like
                // zero rows inserted. Any other SQLite error still propagates to the worker loop.
                var rowsInserted = cmdInsertCheckoutCurrent.ExecuteNonQueryAndIgnoreExceptions(SQLiteUtils.SqliteNativeError.SQLITE_CONSTRAINT);

                if (rowsInserted != 0)
                {
                    // The first attempt to write was a success, return so we don't hit the failure case.
                    return;
                }

                // First attempt to write the checkout failed, it was a duplicate.
                cmdUpdateCheckoutCurrent.Parameters["@Now"].Value = time.Ticks;
                // The UPDATE's WHERE clause matches only rows with ConfirmedCheckout = FALSE. If
                // the conflict came from an already confirmed row, this changes nothing and the
                // attempt leaves no trace.
                cmdUpdateCheckoutCurrent.Parameters["@ServerSession"].Value = serverSession;
                cmdUpdateCheckoutCurrent.Parameters["@PackageVersion"].Value = packageVersion;
                cmdUpdateCheckoutCurrent.Parameters["@ComputerName"].Value = clientInfo.ComputerName;
                cmdUpdateCheckoutCurrent.Parameters["@PackageName"].Value = packageName;
                cmdUpdateCheckoutCurrent.Parameters["@Username"].Value = clientInfo.Username;
                cmdUpdateCheckoutCurrent.Parameters["@FlexComputerName"].Value = clientInfo.FlexComputerName;
                cmdUpdateCheckoutCurrent.ExecuteNonQuery();
            };

            QueueAction(action);
        }

        /// <summary>
        /// Turns the unconfirmed checkouts for a package, user and flex computer into denied
        /// checkouts. Every matching row is deleted from CheckoutCurrent, but a CheckoutDuration
        /// row is written only when ShouldWriteDeniedCheckout allows it.
        /// </summary>
        public void CheckoutFailed(string packageName, string username, string flexComputerName, int errorCode)
        {
            Action action = delegate
            {
                // Confirmed rows are not matched, so a failure report never removes a checkout
                // that has already been confirmed.
                cmdReadUnconfirmedCheckout.Parameters["@PackageName"].Value = packageName;
                cmdReadUnconfirmedCheckout.Parameters["@Username"].Value = username;
                cmdReadUnconfirmedCheckout.Parameters["@FlexComputerName"].Value = flexComputerName;
                IEnumerable<Tuple<Guid, string, string, DateTime>> checkouts
                    = cmdReadUnconfirmedCheckout.ExecuteReaderAsEnumerator(
                        item =>
                        new Tuple<Guid, string, string, DateTime>(
                            item.GetGuid(0), item.GetString(1), item.GetString(2), new DateTime(Convert.ToInt64(item[3]))));
                // For each row, the delete runs before the insert, so the row leaves
                // CheckoutCurrent even when ShouldWriteDeniedCheckout suppresses the denied
                // record.
                foreach (var checkout in checkouts)
                {
                    cmdDeleteCheckoutCurrent.Parameters["@CheckoutGuid"].Value = checkout.Item1;
                    cmdDeleteCheckoutCurrent.ExecuteNonQuery();

                    // The row's own CheckoutTime is passed, not the time of this call.
                    // Deduplication and the drift check are therefore measured from when the
                    // attempt was recorded.
                    if (ShouldWriteDeniedCheckout(packageName, username, flexComputerName, errorCode, checkout.Item4))
                    {
                        cmdInsertDeniedCheckouts.Parameters["@CheckoutGuid"].Value = checkout.Item1;
                        cmdInsertDeniedCheckouts.Parameters["@PackageName"].Value = packageName;
                        cmdInsertDeniedCheckouts.Parameters["@PackageVersion"].Value = checkout.Item2;
                        cmdInsertDeniedCheckouts.Parameters["@Username"].Value = username;
                        cmdInsertDeniedCheckouts.Parameters["@ComputerName"].Value = checkout.Item3;
                        // No CheckinTime is supplied, unlike cmdInsertCheckoutDuration, so denied
                        // rows have no checkin data.
                        cmdInsertDeniedCheckouts.Parameters["@CheckoutTime"].Value = checkout.Item4.Ticks;
                        cmdInsertDeniedCheckouts.Parameters["@CheckoutResult"].Value = errorCode;
                        cmdInsertDeniedCheckouts.ExecuteNonQuery();
                    }
                }
            };

            QueueAction(action);
        }

        /// <summary>
        /// Confirms every CheckoutCurrent row for the package, user and flex computer, and records
        /// the component against each one. Rows that were never confirmed are also closed out as
        /// disconnected checkouts.
        /// </summary>
        public void CheckoutComponent(string componentName, string componentVersion, string packageName, string username, string flexComputerName)
        {
            // Used as the confirm time for rows that were not confirmed before. Confirmed rows
            // keep their original CheckoutTime.
            var time = DateTime.UtcNow;
            Action action = delegate
            {
                cmdReadCurrentCheckout.Parameters["@PackageName"].Value = packageName;
                cmdReadCurrentCheckout.Parameters["@Username"].Value = username;
                cmdReadCurrentCheckout.Parameters["@FlexComputerName"].Value = flexComputerName;
                IEnumerable<Tuple<Guid, string, string, DateTime, bool>> checkouts
                    = cmdReadCurrentCheckout.ExecuteReaderAsEnumerator(
                        item =>
                        new Tuple<Guid, string, string, DateTime, bool>(
                            item.GetGuid(0), item.GetString(1), item.GetString(2), new DateTime(Convert.ToInt64(item[3])), item.GetBoolean(4)));
                // For example, a confirmed row keeps its CheckoutTime T0, and the update below
                // just rewrites T0 together with the current session. An unconfirmed row gets the
                // time of this call instead.
                foreach (var checkout in checkouts)
                {
                    // If the checkout in question did not write a confirmed row yet
                    // it means that this software was checked out from a local vendor
                    // daemon hosted by the client itself, because the server is not
                    // confirming checkouts anymore.  So this datapoint will
                    // not affect the "currently checked out" data, but it will be
                    // used while writing the event duration table.
                    DateTime confirmTime = checkout.Item5 ? checkout.Item4 : time;

                    // Moves the row into this session, so CleanupStaleCheckouts in this instance
                    // will not treat it as stale.
                    cmdUpdateConfirmCurrentCheckout.Parameters["@ServerSession"].Value = serverSession;
                    cmdUpdateConfirmCurrentCheckout.Parameters["@CheckoutTime"].Value = confirmTime.Ticks;
                    cmdUpdateConfirmCurrentCheckout.Parameters["@ID"].Value = checkout.Item1;
                    cmdUpdateConfirmCurrentCheckout.ExecuteNonQuery();

                    // Insert the component checkout into database
                    cmdInsertComponentCheckout.Parameters["@CheckoutGuid"].Value = checkout.Item1;
                    cmdInsertComponentCheckout.Parameters["@ComponentName"].Value = componentName;
                    cmdInsertComponentCheckout.Parameters["@ComponentVersion"].Value = componentVersion;
                    cmdInsertComponentCheckout.Parameters["@CheckoutComponent_GUID"].Value = Guid.NewGuid().ToString();
                    // If the insert hits a constraint violation, no component row is written, but
                    // the checkout is still confirmed. For an unconfirmed row, it is still closed
                    // out below.
                    cmdInsertComponentCheckout.ExecuteNonQueryAndIgnoreExceptions(SQLiteUtils.SqliteNativeError.SQLITE_CONSTRAINT);

                    if (!checkout.Item5)
                    {
                        // If we haven't written a confirmation row before it means that
                        // this software was checked out via disconnection and the server
                        // hasn't heard about this checkout yet.  So we need to write the
                        // checkin row into event duration.

                        cmdInsertDisconnectCheckout.Parameters["@CheckoutResult"].Value = SQLiteUtils.CheckoutResult.SuccessViaDisconnection;
                        // The confirm time is reused as the checkin time for the disconnection
                        // record.
                        cmdInsertDisconnectCheckout.Parameters["@CheckinTime"].Value = confirmTime.Ticks;
                        cmdInsertDisconnectCheckout.Parameters["@CheckinSource"].Value = SQLiteUtils.CheckinSource.Client;
                        cmdInsertDisconnectCheckout.Parameters["@PackageName"].Value = packageName;
                        cmdInsertDisconnectCheckout.Parameters["@Username"].Value = username;
                        cmdInsertDisconnectCheckout.Parameters["@ComputerName"].Value = checkout.Item3;

                        cmdDeleteCurrentDisconnectCheckout.Parameters["@PackageName"].Value = packageName;
                        cmdDeleteCurrentDisconnectCheckout.Parameters["@Username"].Value = username;
                        cmdDeleteCurrentDisconnectCheckout.Parameters["@ComputerName"].Value = checkout.Item3;

                        // Runs the insert into duration and the delete from current as one unit,
                        // so a failure cannot leave one written without the other. Both commands
                        // keep this Transaction assignment after the block ends.
                        using (var transaction = connection.BeginTransaction())
                        {
                            cmdInsertDisconnectCheckout.Transaction = transaction;
                            cmdDeleteCurrentDisconnectCheckout.Transaction = transaction;
                            cmdInsertDisconnectCheckout.ExecuteNonQuery();
                            cmdDeleteCurrentDisconnectCheckout.ExecuteNonQuery();
                            transaction.Commit();
                        }
                    }
                }
            };

            QueueAction(action);
        }

        /// <summary>
        /// Queues a client checkin. All CheckinPackage work for the triple then happens on the
        /// worker, inside one transaction.
        /// </summary>
        public void PackageCheckinEvent(string packageName, string username, string flexComputerName)
        {
            var time = DateTime.UtcNow;
            Action action = () => CheckinPackage(packageName, username, flexComputerName, SQLiteUtils.CheckinSource.Client, time);
            QueueAction(action);
        }

        /// <summary>
        /// Only the file name lookup runs on the worker, because the connection belongs to it. The
        /// archival process starts on the caller's thread. Any exception, including one from the
        /// lookup, is reported rather than thrown.
        /// </summary>
        public void ArchiveDataIfNeeded()
        {
            try
            {
                // QueueActionAndWait returns null if this delegate throws, and
                // StartArchivalProcessIfNeeded then receives null.
                Func<string> function = () => connection.FileName;
                string databaseName = QueueActionAndWait(function);

                // Note: There is no need to force the worker thread to wait for the
                // archival process to complete.
                LongTermDataTransfer.StartArchivalProcessIfNeeded(databaseName);
            }
            catch (Exception ex)
            {
                errorLogger.Report("ArchiveDataIfNeeded", "{0}", ex);
            }
        }

        /// <summary>
        /// Returns the stored time for an event, or null when no row exists or the scalar is not a
        /// 64-bit integer. The caller blocks until the worker answers.
        /// </summary>
        public DateTime? GetEventTime(Guid eventId)
        {
            Func<DateTime?> function = delegate
            {
                cmdReadEvent.Parameters["@ID"].Value = eventId;
                // Time is stored as DateTime ticks, so a long comes back and goes straight into
                // the DateTime constructor below.
                var eventTimeValue = cmdReadEvent.ExecuteScalar() as long?;
                if (eventTimeValue == null)
                {
                    return null;
                }

                // The DateTime constructor used here gives Kind Unspecified, whatever kind the
                // value had when it was stored.
                return new DateTime(eventTimeValue.Value);
            };

            return QueueActionAndWait(function);
        }

        /// <summary>
        /// Works as an upsert. UPDATE runs first, and INSERT runs only when the UPDATE did not
        /// affect exactly one row. The caller does not wait.
        /// </summary>
        public void SetEventTime(Guid eventId, DateTime time)
        {
            Action action = delegate
            {
                cmdUpdateEvent.Parameters["@ID"].Value = eventId;
                cmdUpdateEvent.Parameters["@Time"].Value = time.Ticks;
                // Zero affected rows means there is no event with this ID yet, so one is inserted
                // with the same ID and ticks.
                if (cmdUpdateEvent.ExecuteNonQuery() != 1)
                {
                    cmdInsertEvent.Parameters["@ID"].Value = eventId;
                    cmdInsertEvent.Parameters["@Time"].Value = time.Ticks;
                    cmdInsertEvent.ExecuteNonQuery();
                }
            };

            QueueAction(action);
        }

        /// <summary>
        /// Builds a short label for the queue backlog report. The method name is split on '&lt;'
        /// and '&gt;', and the text after the first '&lt;' is returned. For example,
        /// "&lt;Foo&gt;bar" splits into "", "Foo", "bar" and gives "Foo". A name without brackets
        /// is returned unchanged.
        /// </summary>
        private static string GetPrettyName(MethodInfo methodInfo)
        {
            var items = methodInfo.Name.Split('<', '>');
            if (items.Length > 1)
            {
                return items[1];
            }

            return items[0];
        }

        /// <summary>
        /// Everything this thread does happens here. It opens the connection, creates and prepares
        /// each command, and then consumes the queue until Dispose completes it. The connection and
        /// all commands are disposed when the loop ends.
        /// </summary>
        private void WorkerThreadEntryPoint()
        {
            try
            {
                // Each command field is assigned inside its own using, so these fields are valid
                // only while this method is running on the worker.
                using (connection = SQLiteUtils.GetNewConnection())
                using (cmdReadStaleCheckouts = connection.CreateCommand())
                using (cmdDeleteStaleCheckouts = connection.CreateCommand())
                using (cmdInsertCheckoutCurrent = connection.CreateCommand())
                using (cmdUpdateCheckoutCurrent = connection.CreateCommand())
                using (cmdReadUnconfirmedCheckout = connection.CreateCommand())
                using (cmdDeleteCheckoutCurrent = connection.CreateCommand())
                using (cmdInsertDeniedCheckouts = connection.CreateCommand())
                using (cmdReadCurrentCheckout = connection.CreateCommand())
                using (cmdUpdateConfirmCurrentCheckout = connection.CreateCommand())
                using (cmdInsertComponentCheckout = connection.CreateCommand())
                using (cmdInsertDisconnectCheckout = connection.CreateCommand())
                using (cmdDeleteCurrentDisconnectCheckout = connection.CreateCommand())
                using (cmdInsertCheckoutDuration = connection.CreateCommand())
                using (cmdReadDetachedPackageCurrent = connection.CreateCommand())
                using (cmdInsertCheckoutCurrentViaDisconnection = connection.CreateCommand())
                using (cmdReadFileDatastore = connection.CreateCommand())
                using (cmdReadEvent = connection.CreateCommand())
                using (cmdUpdateEvent = connection.CreateCommand())
                using (cmdInsertEvent = connection.CreateCommand())
                {
                    // Uses the worker's connection, so reports made through it write through this
                    // same connection.
                    errorLogger = new ErrorLogger("ServerDataWriter", connection);
                    // The shared helper sets up this command's text and its @ID parameter. Other
                    // methods only set the value.
                    SqliteCommonCommands.ReadFileDatastore(cmdReadFileDatastore);

                    #region Stale Checkouts Command Setup

                    // Returns only confirmed rows left by other sessions. These are the checkouts
                    // that CleanupStaleCheckouts closes with a software checkin.
                    cmdReadStaleCheckouts.CommandText =
                    @"SELECT PackageName, Username, FlexComputerName
                                        FROM CheckoutCurrent
                                        WHERE ServerSession_GUID <> @ServerSession AND ConfirmedCheckout = TRUE";
                    cmdReadStaleCheckouts.Parameters.Add("@ServerSession", System.Data.DbType.String);
                    cmdReadStaleCheckouts.Prepare();

                    // Unlike the read above, this has no ConfirmedCheckout filter, so it also
                    // removes unconfirmed rows from other sessions.
                    cmdDeleteStaleCheckouts.CommandText =
                    @"DELETE FROM CheckoutCurrent
                                        WHERE ServerSession_GUID <> @ServerSession";
                    cmdDeleteStaleCheckouts.Parameters.Add("@ServerSession", System.Data.DbType.String);
                    cmdDeleteStaleCheckouts.Prepare();

                    #endregion Stale Checkouts Command Setup

                    #region CheckoutCurrent When Software Is Eligible Command Setup

                    // Critical Logging - Write into CheckoutCurrent
                    cmdInsertCheckoutCurrent.CommandText =
                    @"INSERT INTO CheckoutCurrent (Checkout_GUID, PackageName, PackageVersion, Username, FlexComputerName, ComputerName, CheckoutTime, ServerSession_GUID)
                                        VALUES (@Checkout_GUID, @PackageName, @PackageVersion, @Username, @FlexComputerName, @ComputerName, @Now, @ServerSession)";
                    cmdInsertCheckoutCurrent.Parameters.Add("@Checkout_GUID", System.Data.DbType.String);
                    cmdInsertCheckoutCurrent.Parameters.Add("@PackageName", System.Data.DbType.String, 64);
                    cmdInsertCheckoutCurrent.Parameters.Add("@PackageVersion", System.Data.DbType.String, 32);
                    cmdInsertCheckoutCurrent.Parameters.Add("@Username", System.Data.DbType.String, 64);
                    cmdInsertCheckoutCurrent.Parameters.Add("@FlexComputerName", System.Data.DbType.String, 64);
                    cmdInsertCheckoutCurrent.Parameters.Add("@ComputerName", System.Data.DbType.String, 64);
                    cmdInsertCheckoutCurrent.Parameters.Add("@Now", System.Data.DbType.Int64);
                    cmdInsertCheckoutCurrent.Parameters.Add("@ServerSession", System.Data.DbType.String);
                    cmdInsertCheckoutCurrent.Prepare();

                    // UPDATE CheckoutCurrent instead of making a new row to sidestep unique
                    // constraint
                    cmdUpdateCheckoutCurrent.CommandText =
                    @"UPDATE CheckoutCurrent
                                        SET CheckoutTime = @Now, ServerSession_GUID = @ServerSession, PackageVersion = @PackageVersion, ComputerName = @ComputerName
                                        WHERE PackageName = @PackageName AND Username = @Username AND FlexComputerName = @FlexComputerName AND ConfirmedCheckout = FALSE";
                    cmdUpdateCheckoutCurrent.Parameters.Add("@Now", System.Data.DbType.Int64);
                    cmdUpdateCheckoutCurrent.Parameters.Add("@ServerSession", System.Data.DbType.String);
                    cmdUpdateCheckoutCurrent.Parameters.Add("@PackageVersion", System.Data.DbType.String, 32);
                    cmdUpdateCheckoutCurrent.Parameters.Add("@ComputerName", System.Data.DbType.String, 64);
                    cmdUpdateCheckoutCurrent.Parameters.Add("@PackageName", System.Data.DbType.String, 64);
                    cmdUpdateCheckoutCurrent.Parameters.Add("@Username", System.Data.DbType.String, 64);
                    cmdUpdateCheckoutCurrent.Parameters.Add("@FlexComputerName", System.Data.DbType.String, 64);
                    cmdUpdateCheckoutCurrent.Prepare();

                    #endregion CheckoutCurrent When Software Is Eligible Command Setup

                    #region CheckoutCurrent When Software Is Not Eligible Command Setup

                    // Returns the unconfirmed attempts for one package, user and flex computer.
                    // CheckoutFailed reads the columns by position, so the column order here must
                    // stay as it is.
                    cmdReadUnconfirmedCheckout.CommandText =
                    @"SELECT Checkout_GUID, PackageVersion, ComputerName, CheckoutTime
                                            FROM CheckoutCurrent
                                            WHERE PackageName = @PackageName AND ConfirmedCheckout = FALSE AND Username = @Username AND FlexComputerName =    @FlexComputerName";
                    cmdReadUnconfirmedCheckout.Parameters.Add("@PackageName", System.Data.DbType.String, 64);
                    cmdReadUnconfirmedCheckout.Parameters.Add("@Username", System.Data.DbType.String, 64);
                    cmdReadUnconfirmedCheckout.Parameters.Add("@FlexComputerName", System.Data.DbType.String, 64);
                    cmdReadUnconfirmedCheckout.Prepare();

                    // Critical Logging - Delete unconfirmed checkout from CheckoutCurrent table
                    // and write it to CheckoutDuration table
                    cmdDeleteCheckoutCurrent.CommandText =
                    @"DELETE FROM CheckoutCurrent
                                        WHERE Checkout_GUID = @CheckoutGuid";
                    cmdDeleteCheckoutCurrent.Parameters.Add("@CheckoutGuid", System.Data.DbType.String);
                    cmdDeleteCheckoutCurrent.Prepare();

                    // Write the duration of unconfirmed checkout to CheckoutDuration table
                    cmdInsertDeniedCheckouts.CommandText =
                    @"INSERT INTO CheckoutDuration (Checkout_GUID, PackageName, PackageVersion, Username, ComputerName, CheckoutTime, CheckoutResult)
                                        VALUES (@CheckoutGuid, @PackageName, @PackageVersion, @Username, @ComputerName, @CheckoutTime, @CheckoutResult)";
                    cmdInsertDeniedCheckouts.Parameters.Add("@CheckoutGuid", System.Data.DbType.String);
                    cmdInsertDeniedCheckouts.Parameters.Add("@PackageName", System.Data.DbType.String, 64);
                    cmdInsertDeniedCheckouts.Parameters.Add("@PackageVersion", System.Data.DbType.String, 32);
                    cmdInsertDeniedCheckouts.Parameters.Add("@Username", System.Data.DbType.String, 64);
                    cmdInsertDeniedCheckouts.Parameters.Add("@ComputerName", System.Data.DbType.String, 64);
                    cmdInsertDeniedCheckouts.Parameters.Add("@CheckoutTime", System.Data.DbType.Int64);
                    cmdInsertDeniedCheckouts.Parameters.Add("@CheckoutResult", System.Data.DbType.Int64);
                    cmdInsertDeniedCheckouts.Prepare();

                    #endregion CheckoutCurrent When Software Is Not Eligible Command Setup

                    #region Confirm CheckoutCurrent and write Component to CheckoutComponent Command Setup

                    // Returns both confirmed and unconfirmed rows. The fifth column tells
                    // CheckoutComponent which confirm time to use and whether a disconnection
                    // record is needed. CheckinPackage reads the same column positions.
                    cmdReadCurrentCheckout.CommandText =
                    @"SELECT Checkout_GUID, PackageVersion, ComputerName, CheckoutTime, ConfirmedCheckout
                                        FROM CheckoutCurrent
                                        WHERE PackageName = @PackageName AND Username = @Username AND FlexComputerName = @FlexComputerName";
                    cmdReadCurrentCheckout.Parameters.Add("@PackageName", System.Data.DbType.String, 64);
                    cmdReadCurrentCheckout.Parameters.Add("@Username", System.Data.DbType.String, 64);
                    cmdReadCurrentCheckout.Parameters.Add("@FlexComputerName", System.Data.DbType.String, 64);
                    cmdReadCurrentCheckout.Prepare();

                    // Critical Logging - Update the existing checkout row to be a confirmed checkout
                    cmdUpdateConfirmCurrentCheckout.CommandText =
                    @"UPDATE CheckoutCurrent
                                                SET ConfirmedCheckout = TRUE, ServerSession_GUID = @ServerSession, CheckoutTime = @CheckoutTime
                                                WHERE Checkout_GUID = @ID";
                    // The parameter values are set by CheckoutComponent for each row: the current
                    // session, the chosen confirm time, and the row's Checkout_GUID.
                    cmdUpdateConfirmCurrentCheckout.Parameters.Add("@ServerSession", System.Data.DbType.String);
                    cmdUpdateConfirmCurrentCheckout.Parameters.Add("@CheckoutTime", System.Data.DbType.Int64);
                    cmdUpdateConfirmCurrentCheckout.Parameters.Add("@ID", System.Data.DbType.String);
                    cmdUpdateConfirmCurrentCheckout.Prepare();

                    // Write the component name and version to CheckoutComponent table
                    cmdInsertComponentCheckout.CommandText =
                    @"INSERT INTO CheckoutComponent (Checkout_GUID, ComponentName, ComponentVersionRequested, CheckoutComponent_GUID)
                                            VALUES (@CheckoutGuid, @ComponentName, @ComponentVersion, @CheckoutComponent_GUID)";
                    cmdInsertComponentCheckout.Parameters.Add("@CheckoutGuid", System.Data.DbType.String);
                    cmdInsertComponentCheckout.Parameters.Add("@ComponentName", System.Data.DbType.String, 64);
                    cmdInsertComponentCheckout.Parameters.Add("@ComponentVersion", System.Data.DbType.String, 32);
                    cmdInsertComponentCheckout.Parameters.Add("@CheckoutComponent_GUID", System.Data.DbType.String);
                    cmdInsertComponentCheckout.Prepare();

                    #endregion Confirm CheckoutCurrent and write Component to CheckoutComponent Command Setup

                    // Use Common Commands
                    SqliteCommonCommands.InsertCheckoutDurationFromDisconnection(cmdInsertDisconnectCheckout);
                    // The shared helpers set up the SQL and parameters used by the disconnection
                    // insert and delete in CheckoutComponent.
                    SqliteCommonCommands.DeleteCheckoutCurrentViaDisconnection(cmdDeleteCurrentDisconnectCheckout);

                    #region Event Table Command Setup

                    // Interactive Logging - Read data from Event table
                    cmdReadEvent.CommandText =
                                        @"SELECT Time
                                    FROM Event
                                    WHERE Event_GUID = @ID";
                    cmdReadEvent.Parameters.Add("@ID", System.Data.DbType.String);
                    cmdReadEvent.Prepare();

                    // Interactive Logging - Write data to Event table
                    SqliteCommonCommands.UpdateEvent(cmdUpdateEvent);
                    // Together with cmdReadEvent, these serve GetEventTime and SetEventTime.
                    SqliteCommonCommands.InsertEvent(cmdInsertEvent);

                    #endregion Event Table Command Setup

                    // Components Checkins - Write data to CheckoutDuration Table
                    cmdInsertCheckoutDuration.CommandText =
                    @"INSERT INTO CheckoutDuration (Checkout_GUID, PackageName, PackageVersion, Username, ComputerName, CheckoutTime, CheckoutResult, CheckinTime, CheckinSource)
                                            VALUES (@ID, @PackageName, @PackageVersion, @Username, @ComputerName, @CheckoutTime, @CheckoutResult, @CheckinTime,  @CheckinSource)";
                    cmdInsertCheckoutDuration.Parameters.Add("@ID", System.Data.DbType.String);
                    cmdInsertCheckoutDuration.Parameters.Add("@PackageName", System.Data.DbType.String, 64);
                    cmdInsertCheckoutDuration.Parameters.Add("@PackageVersion", System.Data.DbType.String, 32);
                    cmdInsertCheckoutDuration.Parameters.Add("@Username", System.Data.DbType.String, 64);
                    cmdInsertCheckoutDuration.Parameters.Add("@ComputerName", System.Data.DbType.String, 64);
                    cmdInsertCheckoutDuration.Parameters.Add("@CheckoutTime", System.Data.DbType.Int64);
                    cmdInsertCheckoutDuration.Parameters.Add("@CheckoutResult", System.Data.DbType.Int64);
                    cmdInsertCheckoutDuration.Parameters.Add("@CheckinTime", System.Data.DbType.Int64);
                    cmdInsertCheckoutDuration.Parameters.Add("@CheckinSource", System.Data.DbType.Int64);
                    cmdInsertCheckoutDuration.Prepare();

                    // Critical Logging - Check of valid checkout through Disconnection
                    // While working offline we only log entries that are valid, don't need
                    // to check for them again while checking in, no possibility of
                    // the software working offline to get any INVALID checkout
                    cmdReadDetachedPackageCurrent.CommandText =
                    @"SELECT PackageVersion, IsUser, StartTime, ExpirationDate
                                                FROM DetachedPackageCurrent
                                                WHERE PackageName = @PackageName AND ClientName = CASE WHEN IsUser = TRUE THEN @Username ELSE @ComputerName END AND (ExpirationDate > @Now OR ExpirationDate IS NULL) AND IsHomeLicense = @IsHomeLicense";
                    // The CASE matches ClientName against the username for user-based rows and
                    // against the computer name otherwise. Rows with a NULL ExpirationDate never
                    // expire.
                    cmdReadDetachedPackageCurrent.Parameters.Add("@PackageName", System.Data.DbType.String, 64);
                    cmdReadDetachedPackageCurrent.Parameters.Add("@Username", System.Data.DbType.String, 64);
                    cmdReadDetachedPackageCurrent.Parameters.Add("@ComputerName", System.Data.DbType.String, 64);
                    cmdReadDetachedPackageCurrent.Parameters.Add("@Now", System.Data.DbType.Int64);
                    cmdReadDetachedPackageCurrent.Parameters.Add("@IsHomeLicense", System.Data.DbType.Int64);
                    cmdReadDetachedPackageCurrent.Prepare();

                    // The helper's parameter set must include every name CheckinPackage assigns,
                    // from @Checkout_GUID through @ExpirationDate.
                    SqliteCommonCommands.InsertCheckoutCurrentViaDisconnection(cmdInsertCheckoutCurrentViaDisconnection);

                    // Blocks while the queue is empty. The loop ends only after CompleteAdding has
                    // been called and every queued delegate has been taken.
                    foreach (var action in workQueue.GetConsumingEnumerable())
                    {
                        // The connection can be found closed only after the catch below has closed
                        // it. Reopening here means the next delegate runs on a fresh connection
                        // with every command prepared again, and the parameter definitions are
                        // kept.
                        if (!connection.State.HasFlag(System.Data.ConnectionState.Open))
                        {
                            // Reopen the connection after a failure and prepare the commands again.
                            connection.Open();
                            #region Stale Checkouts Command Setup

                            cmdReadStaleCheckouts.Prepare();
                            cmdDeleteStaleCheckouts.Prepare();

                            #endregion Stale Checkouts Command Setup

                            #region CheckoutCurrent When Software Is Eligible Command Setup

                            cmdInsertCheckoutCurrent.Prepare();
                            cmdUpdateCheckoutCurrent.Prepare();

                            #endregion CheckoutCurrent When Software Is Eligible Command Setup

                            #region CheckoutCurrent When Software Is Not Eligible Command Setup

                            cmdReadUnconfirmedCheckout.Prepare();
                            cmdDeleteCheckoutCurrent.Prepare();

                            // Write the duration of unconfirmed checkout to CheckoutDuration table
                            cmdInsertDeniedCheckouts.Prepare();

                            #endregion CheckoutCurrent When Software Is Not Eligible Command Setup

                            #region Confirm CheckoutCurrent and write Component to CheckoutComponent Command Setup

                            cmdReadCurrentCheckout.Prepare();
                            cmdUpdateConfirmCurrentCheckout.Prepare();
                            cmdInsertComponentCheckout.Prepare();

                            #endregion Confirm CheckoutCurrent and write Component to CheckoutComponent Command Setup

                            cmdInsertDisconnectCheckout.Prepare();
                            cmdDeleteCurrentDisconnectCheckout.Prepare();

                            // Components Checkins - Write data to CheckoutDuration Table
                            cmdInsertCheckoutDuration.Prepare();

                            cmdReadDetachedPackageCurrent.Prepare();
                            cmdInsertCheckoutCurrentViaDisconnection.Prepare();

                            cmdReadFileDatastore.Prepare();

                            #region Event Table Command Setup

                            cmdReadEvent.Prepare();
                            cmdUpdateEvent.Prepare();
                            cmdInsertEvent.Prepare();

                            #endregion Event Table Command Setup
                        }

                        try
                        {
                            action.Invoke();

                            // Reports when the backlog left after an action is a positive multiple
                            // of 100 (100, 200, and so on). A queue that stays at 150 is therefore
                            // never reported.
                            if (workQueue.Count > 0 && workQueue.Count % 100 == 0)
                            {
                                // Lists each pending delegate by its short method label. The
                                // report itself runs on the worker, between two queued actions.
                                errorLogger.Report("Work Count Too High", "Queue is {0} elements: {1}", workQueue.Count, string.Join(", ", workQueue.Select(item => GetPrettyName(item.Method))));
                            }
                        }
                        catch (Exception ex)
                        {
                            // If the connection is in an unexpected state (database disk image is malformed) close the connection.
                            errorLogger.Report("WorkerThreadEntryPoint", "General Exception while executing action :{0}.Exception :{1}", action.Target.ToString(), ex);
                            // A failed delegate is logged and skipped, and the loop goes on.
                            // Closing here makes the check at the top of the loop reopen and
                            // prepare everything again before the next action runs.
                            connection.Close();
                        }
                    }

                    // Runs only after the loop ends, which happens once Dispose has completed
                    // adding and the queue is empty.
                    workQueue.Dispose();
                }
            }
            catch (Exception catastrophicError)
            {
                // Reached when setting up the connection or commands fails, or when reopening or
                // preparing fails inside the loop. The exception is logged and then rethrown out
                // of the worker thread.
                Logger.LogException("Exception while preparing the database.", catastrophicError);
                throw;
            }
        }

        /// <summary>
        /// Closes every CheckoutCurrent row for the package, user and flex computer. Each one gets
        /// a CheckoutDuration row marked Success with the given checkin time and source, and is
        /// then deleted. Any detached package rows that still apply to the same client are then
        /// written back into CheckoutCurrent. All of this is in one transaction, so nothing is
        /// committed if any step throws.
        /// </summary>
        private void CheckinPackage(string packageName, string username, string flexComputerName, SQLiteUtils.CheckinSource checkinSource, DateTime time)
        {
            // Callers must be on the worker thread. This runs inside queued delegates from
            // PackageCheckinEvent and CleanupStaleCheckouts.
            using (var transaction = connection.BeginTransaction())
            {
                // Each command used in this method is joined to the transaction before it runs.
                // Those assignments stay in place after the transaction is disposed.
                cmdReadCurrentCheckout.Transaction = transaction;
                cmdInsertCheckoutDuration.Transaction = transaction;
                cmdDeleteCheckoutCurrent.Transaction = transaction;
                cmdReadDetachedPackageCurrent.Transaction = transaction;
                cmdInsertCheckoutCurrentViaDisconnection.Transaction = transaction;

                // Critical Logging - Handle the stale checkouts according to the checkin type.
                cmdReadCurrentCheckout.Parameters["@PackageName"].Value = packageName;
                cmdReadCurrentCheckout.Parameters["@Username"].Value = username;
                cmdReadCurrentCheckout.Parameters["@FlexComputerName"].Value = flexComputerName;
                IEnumerable<Tuple<Guid, string, string, DateTime, bool>> checkouts
                    = cmdReadCurrentCheckout.ExecuteReaderAsEnumerator(
                        item =>
                        new Tuple<Guid, string, string, DateTime, bool>(
                            item.GetGuid(0), item.GetString(1), item.GetString(2), new DateTime(Convert.ToInt64(item[3])), item.GetBoolean(4)));
                // Confirmed and unconfirmed rows alike are recorded as Success, with their stored
                // CheckoutTime as the start.
                foreach (var checkout in checkouts)
                {
                    cmdInsertCheckoutDuration.Parameters["@ID"].Value = checkout.Item1;
                    cmdInsertCheckoutDuration.Parameters["@PackageName"].Value = packageName;
                    cmdInsertCheckoutDuration.Parameters["@PackageVersion"].Value = checkout.Item2;
                    cmdInsertCheckoutDuration.Parameters["@Username"].Value = username;
                    cmdInsertCheckoutDuration.Parameters["@ComputerName"].Value = checkout.Item3;
                    cmdInsertCheckoutDuration.Parameters["@CheckoutTime"].Value = checkout.Item4.Ticks;
                    // The result code is fixed here. Denied attempts are written only by
                    // CheckoutFailed.
                    cmdInsertCheckoutDuration.Parameters["@CheckoutResult"].Value = SQLiteUtils.CheckoutResult.Success;
                    cmdInsertCheckoutDuration.Parameters["@CheckinTime"].Value = time.Ticks;
                    cmdInsertCheckoutDuration.Parameters["@CheckinSource"].Value = checkinSource;
                    cmdInsertCheckoutDuration.ExecuteNonQuery();

                    // The delete follows the duration insert in the same transaction, so the row
                    // is recorded before it disappears from CheckoutCurrent.
                    cmdDeleteCheckoutCurrent.Parameters["@CheckoutGuid"].Value = checkout.Item1;
                    cmdDeleteCheckoutCurrent.ExecuteNonQuery();

                    // Critical Logging - Re-insert the detached packages
                    cmdReadDetachedPackageCurrent.Parameters["@PackageName"].Value = packageName;
                    // The username goes in as given, but the computer name comes from the stored
                    // row. The query's CASE then picks one of the two for each detached row.
                    cmdReadDetachedPackageCurrent.Parameters["@Username"].Value = username;
                    cmdReadDetachedPackageCurrent.Parameters["@ComputerName"].Value = checkout.Item3;
                    cmdReadDetachedPackageCurrent.Parameters["@Now"].Value = time.Ticks;
                    // Only rows that are not home licenses are brought back into CheckoutCurrent
                    // here.
                    cmdReadDetachedPackageCurrent.Parameters["@IsHomeLicense"].Value = false;
                    IEnumerable<Tuple<string, bool, DateTime, object>> detachedPackages
                        = cmdReadDetachedPackageCurrent.ExecuteReaderAsEnumerator(
                            item =>
                            new Tuple<string, bool, DateTime, object>(
                                item.GetString(0), item.GetBoolean(1), new DateTime(Convert.ToInt64(item[2])), item.GetValue(3)));
                    // Each detached package that is still valid gets a fresh CheckoutCurrent row
                    // with a new GUID and the current time. The original disconnection start time
                    // and the expiration date are carried over.
                    foreach (var detachedPackage in detachedPackages)
                    {
                        cmdInsertCheckoutCurrentViaDisconnection.Parameters["@Checkout_GUID"].Value = Guid.NewGuid().ToString();
                        cmdInsertCheckoutCurrentViaDisconnection.Parameters["@PackageName"].Value = packageName;
                        cmdInsertCheckoutCurrentViaDisconnection.Parameters["@PackageVersion"].Value = detachedPackage.Item1;
                        cmdInsertCheckoutCurrentViaDisconnection.Parameters["@IsUser"].Value = detachedPackage.Item2;
                        // Uses the same rule as the read query: the username for user-based rows,
                        // the row's computer name otherwise.
                        cmdInsertCheckoutCurrentViaDisconnection.Parameters["@ClientName"].Value = detachedPackage.Item2 ? username : checkout.Item3;
                        cmdInsertCheckoutCurrentViaDisconnection.Parameters["@CheckoutTime"].Value = time.Ticks;
                        cmdInsertCheckoutCurrentViaDisconnection.Parameters["@InitialDisconnectionTime"].Value = detachedPackage.Item3.Ticks;
                        // Passed as a raw object, so a NULL ExpirationDate is copied over
                        // unchanged.
                        cmdInsertCheckoutCurrentViaDisconnection.Parameters["@ExpirationDate"].Value = detachedPackage.Item4;
                        cmdInsertCheckoutCurrentViaDisconnection.ExecuteNonQuery();
                    }
                }

                // Nothing is committed if any step above throws. Disposing the transaction then
                // rolls back, and the exception reaches the worker loop.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Decides whether a denied attempt gets a CheckoutDuration row. Attempts with an excluded
        /// result code are always refused. Otherwise it returns true when the key has not been
        /// seen, or when the attempt is more than five minutes newer than the last recorded one for
        /// that key. On true, the stored time is updated. For example, denials at 10:00, 10:03 and
        /// 10:06 return true, false and true.
        /// </summary>
        private bool ShouldWriteDeniedCheckout(string packageName, string username, string flexComputerName, int checkoutResult, DateTime timeUtc)
        {
            var now = DateTime.UtcNow;
            // Purges old cache entries at most once per filter interval, which keeps the
            // dictionary from growing with keys that can no longer suppress anything.
            if (now - lastDeniedCleanUp > DeniedCheckoutFilterInterval)
            {
                // The drift check runs only on purge passes. It reports when the attempt being
                // judged was recorded more than five seconds before now.
                if ((now - timeUtc).TotalSeconds > 5)
                {
                    errorLogger.Report("ShouldWriteDeniedCheckout", "This function is being called with more than 5 seconds of drift");
                }

                // Stale entries are those whose last denial is more than five minutes older than
                // now. Such an entry could not block a new attempt anyway.
                var olderThanFilter =
                    from keyValuePair in recentlyDeniedCheckouts
                    where now - keyValuePair.Value > DeniedCheckoutFilterInterval
                    select keyValuePair;
                // ToList copies the matches first, so the dictionary is not changed while it is
                // being enumerated.
                olderThanFilter.ToList().ForEach(keyValuePair => recentlyDeniedCheckouts.Remove(keyValuePair.Key));

                lastDeniedCleanUp = now;
            }

            // These codes are reported and refused before the cache lookup, so they never create
            // or refresh a cache entry.
            if (checkoutResult == FlexErrorNotOnIncludeList)
            {
                errorLogger.Report("ShouldWriteDeniedCheckout", "Logging Engine should not receive flex error checkout result of 'not on access list'");
                return false;
            }

            if (checkoutResult == FlexErrorAllLicensesReserved)
            {
                errorLogger.Report("ShouldWriteDeniedCheckout", "Logging Engine should not receive flex error checkout result of 'all licenses are reserved for others'");
                return false;
            }

            // The result code is part of the key, so the same user failing with two different
            // codes gets a record for each code.
            var key = new Tuple<string, string, string, int>(packageName, username, flexComputerName, checkoutResult);
            DateTime lastEntry;
            // The comparison uses row times, not wall-clock time. A row recorded earlier than the
            // stored entry makes the difference negative, and it is suppressed.
            if (!recentlyDeniedCheckouts.TryGetValue(key, out lastEntry) || timeUtc - lastEntry > DeniedCheckoutFilterInterval)
            {
                recentlyDeniedCheckouts[key] = timeUtc;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Add throws once Dispose has called CompleteAdding, so nothing can be queued after
        /// disposal.
        /// </summary>
        private void QueueAction(Action action)
        {
            workQueue.Add(action);
        }

        /// <summary>
        /// Runs a function on the worker and blocks the caller until it finishes. If the function
        /// throws, the caller gets defaultValue instead of the exception, and the exception goes to
        /// the worker loop, which logs it and closes the connection.
        /// </summary>
        private T QueueActionAndWait<T>(Func<T> function, T defaultValue = default(T))
        {
            using (var waitEvent = new ManualResetEventSlim())
            {
                // Written by the worker and read by the caller only after the event is set, so the
                // caller sees the value the function produced.
                var retVal = defaultValue;
                Action action = delegate
                {
                    try
                    {
                        retVal = function();
                    }
                    finally
                    {
                        // In finally, so the waiting caller is released even when the function
                        // throws.
                        waitEvent.Set();
                    }
                };

                QueueAction(action);
                // Waits with no timeout. The event is disposed only after this returns, so the
                // worker's Set call always comes first.
                waitEvent.Wait();
                return retVal;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Stops new work and lets the worker drain the queue and release the database objects. It
        /// returns without waiting for the worker to finish.
        /// </summary>
        public void Dispose()
        {
            // Once this is called, GetConsumingEnumerable ends after the remaining delegates have
            // run, and that ends the worker thread.
            this.workQueue.CompleteAdding();
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
