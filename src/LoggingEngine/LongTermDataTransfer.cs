/*
 * Moves time-bound rows from the primary database into archive database files once the primary
 * file grows too large, and can copy one table back from every linked archive into the current
 * database. Archival runs as a state machine: Start picks a period, Copy writes it to the current
 * archive, and Delete removes it from the primary. Delete loops back to Start while the file stays
 * above the minimum threshold. Before Copy and before Delete the step and period are saved in the
 * primary, so an interrupted run resumes there. Size thresholds come lazily from the registry and
 * are cached in static fields.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using TELRAVIK.VLM.DatabaseCommon;
using System.Data.SQLite;
namespace TELRAVIK.VLM.LoggingEngine
{
    internal static class LongTermDataTransfer
    {
        /// <summary>
        /// Returns false at once when no archives are linked; otherwise true if the table was
        /// copied from at least one archive. Example: three archives, copy failing in two, gives
        /// true, and LogAssert is called with false twice.
        /// </summary>
        internal static bool CopyTableFromArchives(string tableName)
        {
            List<string> archiveDatabasePaths;
            string currentDatabasePath;

            // This connection only lists linked archives and reads its own file name, and it is
            // disposed before the writer opens the same file.
            using (var connection = SQLiteUtils.GetNewConnection(null))
            {
                archiveDatabasePaths = SQLiteUtils.GetLinkedArchiveDatabases(connection).Select(archiveDatabase => archiveDatabase.FilePath).ToList();
                currentDatabasePath = connection.FileName;
            }

            if (!archiveDatabasePaths.Any())
            {
                return false;
            }

            bool copySuccessful = false;
            // One writer connection to the current database serves every archive, while each
            // archive gets its own transaction in TryCopyTableData, so a failure in one keeps rows
            // already committed from the others.
            using (var destinationArchive = new LongTermDataWriter(currentDatabasePath))
            {
                foreach (var sourceArchivePath in archiveDatabasePaths)
                {
                    using (var sourceArchive = new LongTermDataReader(sourceArchivePath))
                    {
                        var tableCopied = TryCopyTableData(sourceArchive, destinationArchive, tableName);
                        copySuccessful |= tableCopied;
                        Logger.LogAssert(tableCopied, "Failed to find table {0} in {1}", tableName, sourceArchivePath);
                    }
                }
            }

            return copySuccessful;
        }

        /// <summary>
        /// Reads every row of the table from one archive and inserts them through the writer inside
        /// one transaction. Any SQLiteException, including a missing table, returns false with the
        /// transaction uncommitted, so it is rolled back on dispose; other exception types
        /// propagate.
        /// </summary>
        private static bool TryCopyTableData(LongTermDataReader reader, LongTermDataWriter writer, string tableName)
        {
            try
            {
                using (var transaction = writer.BeginTransaction())
                {
                    IEnumerable<IDataRecord> data = reader.GetTableData(tableName);
                    writer.SetTableData(tableName, data, transaction);
                    transaction.Commit();
                }
            }
            catch (SQLiteException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Work starts only when a saved ArchiveState names BeforeCopy or BeforeDelete, or, with no
        /// saved state, when the file exceeds the max threshold. The saved state is cleared only
        /// after the loop ends without an exception, so an interrupted run resumes at the same step
        /// and period on the next call.
        /// </summary>
        public static void StartArchivalProcessIfNeeded(string primaryFilePath)
        {
            Logger.Trace("Entering 'StartArchivalProcessIfNeeded'");
            // Built from the path alone, so each Report opens its own connection to the primary
            // file.
            ErrorLogger logger = new ErrorLogger("StartArchivalProcessIfNeeded", primaryFilePath);
            using (LongTermDataReader reader = new LongTermDataReader(primaryFilePath))
            {
                TransferState nextState = TransferState.Exit;
                object nextTransferInput = null;

                ArchiveState lastCompletedArchivalState = reader.GetLastCompletedArchivalState();
                if (lastCompletedArchivalState != null)
                {
                    Logger.LogInfo("Resuming archival. Last completed state: {0}", lastCompletedArchivalState.LastCompletedState);

                    // Any other saved state leaves nextState at Exit, so the loop is skipped and
                    // the saved state is cleared.
                    switch (lastCompletedArchivalState.LastCompletedState)
                    {
                        case ArchiveState.State.BeforeCopy:
                            nextTransferInput = new TimePeriod(lastCompletedArchivalState.StartTime, lastCompletedArchivalState.EndTime);
                            nextState = TransferState.Copy;
                            break;
                        case ArchiveState.State.BeforeDelete:
                            nextTransferInput = new TimePeriod(lastCompletedArchivalState.StartTime, lastCompletedArchivalState.EndTime);
                            nextState = TransferState.Delete;
                            break;
                    }
                }
                else
                {
                    // The test is strictly greater: with the default 3,500,000,000 bytes, a file
                    // of exactly that size does not start archival.
                    if (IsDatabaseFileSizeAboveMaxThreshold(primaryFilePath))
                    {
                        Logger.LogInfo("Primary database file size is above the maximum threshold value . File : {0}, Size : {1}, Threshold {2}", primaryFilePath, GetFileSize(primaryFilePath), MaxThresholdInBytes);
                        nextState = TransferState.Start;
                    }
                }

                while (nextState != TransferState.Exit)
                {
                    // Input is handed over once and cleared, so each state sees only what the
                    // previous state produced.
                    object currentTransferInput = nextTransferInput;
                    nextTransferInput = null;
                    Logger.LogInfo("Archival process switching to state: {0}", nextState);
                    switch (nextState)
                    {
                        case TransferState.Start:
                            {
                                // A null chunk means no period ending before now could be chosen;
                                // this is reported and ends the run.
                                TimePeriod timeperiodToCopyOver = GetNextTimeChunk(reader);
                                if (timeperiodToCopyOver != null)
                                {
                                    nextState = TransferState.Copy;
                                    nextTransferInput = timeperiodToCopyOver;
                                }
                                else
                                {
                                    logger.Report("Start", "Could not get next time chunk to copy over");
                                    nextState = TransferState.Exit;
                                }
                            }
                            break;
                        case TransferState.Copy:
                            {
                                TimePeriod copyOverPeriod = currentTransferInput as TimePeriod;
                                if (copyOverPeriod == null)
                                {
                                    logger.Report("Copy", "Did not receive valid input parameters");
                                    nextState = TransferState.Exit;
                                    break;
                                }

                                // Saved before any archive write, so a crash during copying
                                // resumes in Copy with the same period.
                                reader.SetLastCompletedArchivalState(new ArchiveState(copyOverPeriod.StartTime, copyOverPeriod.EndTime, ArchiveState.State.BeforeCopy));

                                var curDbInfo = reader.GetCurrentArchivalDatabase();

                                // A linked archive whose file is gone is unlinked; one that is
                                // itself above the max threshold stays linked but stops being
                                // current. Either way a new archive starting at the period start
                                // is created and made current.
                                if (curDbInfo != null && !File.Exists(curDbInfo.FilePath))
                                {
                                    reader.RemoveLinkedDatabase(curDbInfo.Id);
                                    Logger.LogInfo("Current Archive file does not exists. File Path : {0}", curDbInfo.FilePath);
                                    curDbInfo = null;
                                }
                                else if (curDbInfo != null && IsDatabaseFileSizeAboveMaxThreshold(curDbInfo.FilePath))
                                {
                                    curDbInfo = null;
                                    Logger.LogInfo("Current archive is above max threshold");
                                }

                                if (curDbInfo == null)
                                {
                                    curDbInfo = new ArchiveDatabaseInfo(Guid.NewGuid(), copyOverPeriod.StartTime, primaryFilePath);
                                    SQLiteUtils.CreateEmptyArchiveDatabase(curDbInfo);
                                    reader.SetCurrentArchivalDatabase(curDbInfo);
                                    Logger.LogInfo("Created new archival database file : {0}", curDbInfo.FilePath);
                                }

                                using (LongTermDataWriter archiveDatabase = new LongTermDataWriter(curDbInfo.FilePath))
                                {
                                    using (SQLiteTransaction transaction = archiveDatabase.BeginTransaction())
                                    {
                                        //SetNewestEndDate is the last statement in the copy transaction
                                        //Thus if NewestEndDate is already equal to copyOverPeriod.EndTime the copy already completed
                                        //and we can skip coping
                                        if (archiveDatabase.NewestEndDate != copyOverPeriod.EndTime)
                                        {
                                            Logger.LogInfo("Started copying data from primary database into current archive");
                                            // Full-replicate tables are copied whole on every
                                            // chunk, not filtered by period.
                                            foreach (String tableName in TablesToFullyReplicate)
                                            {
                                                IEnumerable<IDataRecord> tableData = reader.GetTableData(tableName);
                                                archiveDatabase.SetTableData(tableName, tableData, transaction);
                                                Thread.Sleep(SleepInterval);
                                            }

                                            foreach (TimeBoundTableInfo timeBoundTableInfo in TablesToCopy)
                                            {
                                                // The optional constraint string is passed to the
                                                // reader together with the time column and the
                                                // period bounds.
                                                IEnumerable<IDataRecord> tableData = reader.GetTableData(timeBoundTableInfo.TableName, timeBoundTableInfo.TimeColumnName, timeBoundTableInfo.Constraint, copyOverPeriod.StartTime, copyOverPeriod.EndTime);
                                                archiveDatabase.SetTableData(timeBoundTableInfo.TableName, tableData, transaction);
                                                Thread.Sleep(SleepInterval);
                                            }

                                            // CheckoutDuration appears in both lists: as a
                                            // time-bound table keyed on CheckoutTime with the
                                            // 'CheckinTime IS NULL' constraint, and here by
                                            // CheckinTime together with its CheckoutComponent rows
                                            // linked through Checkout_GUID.
                                            foreach (TimeBoundParentChildTableInfo timeBoundParentChildTableInfo in ParentChildTablesToCopy)
                                            {
                                                var parentAndChildData = reader.GetParentAndChildTableData(timeBoundParentChildTableInfo.ParentTableName, timeBoundParentChildTableInfo.ParentTimeColumnName, timeBoundParentChildTableInfo.ChildTableName, timeBoundParentChildTableInfo.KeyColumnName, copyOverPeriod.StartTime, copyOverPeriod.EndTime);
                                                archiveDatabase.SetParentAndChildTableData(timeBoundParentChildTableInfo.ParentTableName, timeBoundParentChildTableInfo.ChildTableName, parentAndChildData, transaction);
                                                Thread.Sleep(SleepInterval);
                                            }

                                            // Written in the same transaction, so it becomes
                                            // visible only together with the copied rows.
                                            archiveDatabase.SetNewestEndDate(copyOverPeriod.EndTime, transaction);
                                            transaction.Commit();
                                            Logger.LogInfo("Finished copying data from primary database into current archive");
                                        }
                                    }
                                }

                                // Runs on the primary after the archive transaction, even when the
                                // copy was skipped, so a resumed run still records the archive's
                                // end time.
                                reader.UpdateLinkedDatabaseEndTime(curDbInfo.Id, copyOverPeriod.EndTime);

                                nextTransferInput = copyOverPeriod;
                                nextState = TransferState.Delete;
                            }
                            break;
                        case TransferState.Delete:
                            {
                                TimePeriod deletePeriod = currentTransferInput as TimePeriod;
                                if (deletePeriod == null)
                                {
                                    logger.Report("Delete", "Did not receive valid input parameters");
                                    nextState = TransferState.Exit;
                                    break;
                                }

                                // Saved before deleting, so a restart resumes here and does not
                                // copy the period again.
                                reader.SetLastCompletedArchivalState(new ArchiveState(deletePeriod.StartTime, deletePeriod.EndTime, ArchiveState.State.BeforeDelete));

                                // All deletions and the new oldest end date commit together in the
                                // primary; GetNextTimeChunk reads that date, so the next chunk
                                // begins where this one ended.
                                using (SQLiteTransaction transaction = reader.BeginTransaction())
                                {
                                    Logger.LogInfo("Started removing data from current within interval");
                                    foreach (TimeBoundTableInfo timeBoundTableInfo in TablesToCopy)
                                    {
                                        reader.RemoveTableData(timeBoundTableInfo.TableName, timeBoundTableInfo.TimeColumnName, timeBoundTableInfo.Constraint, deletePeriod.StartTime, deletePeriod.EndTime, transaction);
                                        Thread.Sleep(SleepInterval);
                                    }

                                    foreach (TimeBoundParentChildTableInfo timeBoundParentChildTableInfo in ParentChildTablesToCopy)
                                    {
                                        reader.RemoveParentAndChildTableData(timeBoundParentChildTableInfo.ParentTableName, timeBoundParentChildTableInfo.ParentTimeColumnName, timeBoundParentChildTableInfo.ChildTableName, timeBoundParentChildTableInfo.KeyColumnName, deletePeriod.StartTime, deletePeriod.EndTime, transaction);
                                        Thread.Sleep(SleepInterval);
                                    }

                                    reader.SetOldestEndDate(deletePeriod.EndTime, transaction);
                                    transaction.Commit();
                                    Logger.LogInfo("Finished Removing data from current within interval");
                                }

                                // The file size below is measured only after ShrinkDatabase has
                                // run.
                                using (SQLiteConnectionAdapter connection = new SQLiteConnectionAdapter(primaryFilePath))
                                {
                                    SQLiteUtils.ShrinkDatabase(connection);
                                }

                                long sizeAfterArchiving = GetFileSize(primaryFilePath);
                                Logger.LogInfo("Primary database file size after archiving : {0}", sizeAfterArchiving);

                                // Continuing uses the lower min threshold, so a run started above
                                // max keeps archiving chunks until the file is at or below min.
                                // Example with defaults: 4,000,000,000 bytes starts a run,
                                // 2,800,000,000 after one chunk loops to Start, and 1,400,000,000
                                // exits. A null chunk from Start ends the run sooner.
                                if (sizeAfterArchiving > MinThresholdInBytes)
                                {
                                    nextState = TransferState.Start;
                                    Logger.LogInfo("Primary database file size is still higher than minimum threshold. Threshold :{0}", MinThresholdInBytes);
                                }
                                else
                                {
                                    using (SQLiteConnectionAdapter connection = new SQLiteConnectionAdapter(primaryFilePath))
                                    {
                                        SQLiteUtils.ShrinkDatabase(connection);
                                    }
                                    nextState = TransferState.Exit;
                                }
                            }
                            break;
                        case TransferState.Exit:
                        default:
                            nextState = TransferState.Exit;
                            break;
                    }
                }
                reader.SetLastCompletedArchivalState(null);
            }
            Logger.Trace("Exiting 'StartArchivalProcessIfNeeded'");
        }

        private static long GetFileSize(string filePath)
        {
            return new FileInfo(filePath).Length;
        }

        private enum TransferState
        {
            Start, //Starts the copy and delete proccess (if needed)
            Copy, //Copys data from primary database to archive
            Delete, //Deletes data from the primary database
            Exit //States done to finish copy proccess
        }

        /// <summary>
        /// Describes a table copied and deleted by period: TimeColumnName selects rows inside the
        /// period, and Constraint, null by default, is an extra SQL condition handed to the reader.
        /// </summary>
        private class TimeBoundTableInfo
        {
            public TimeBoundTableInfo(String tableName, String timeColumnName, String constraint = null)
            {
                TableName = tableName;
                TimeColumnName = timeColumnName;
                Constraint = constraint;
            }

            public String TableName { get; private set; }
            public String TimeColumnName { get; private set; }
            public String Constraint { get; private set; }

        }

        /// <summary>
        /// Describes a parent table selected by ParentTimeColumnName and a child table whose rows
        /// belong to a parent through KeyColumnName. The constructor takes the key before the child
        /// name, so in the entry below the key is Checkout_GUID and the child is CheckoutComponent.
        /// </summary>
        private class TimeBoundParentChildTableInfo
        {
            public TimeBoundParentChildTableInfo(String parentTableName, String parentTimeColumnName, String keyColumnName, String childTableName)
            {
                ParentTableName = parentTableName;
                ParentTimeColumnName = parentTimeColumnName;
                ChildTableName = childTableName;
                KeyColumnName = keyColumnName;
            }

            public String ParentTableName { get; private set; }
            public String ParentTimeColumnName { get; private set; }
            public String KeyColumnName { get; private set; }
            public String ChildTableName { get; private set; }
        }

        /// <summary>
        /// Null until either threshold property is first read; CalculateArchiveThresholds then
        /// fills both for the life of the process.
        /// </summary>
        private static long? maxThresholdInBytes = null;
        private static long? minThresholdInBytes = null;
        private static readonly string VlmKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\National Instruments\Volume License Manager";
        /// <summary>
        /// Fallback values; the max default also caps any max read from the registry.
        /// </summary>
        private const long DefaultMaxThresholdInBytes = 3500000000L;
        private const long DefaultMinThresholdInBytes = 1500000000L;
        /// <summary>
        /// Each chunk spans 30 days, and SleepInterval is a 10 ms pause after each table during
        /// copy and delete.
        /// </summary>
        private static readonly TimeSpan ChunkSize = new TimeSpan(30, 0, 0, 0);
        private static readonly TimeSpan SleepInterval = new TimeSpan(0, 0, 0, 0, 10);
        /// <summary>
        /// Tables copied into the archive for the chunk period and then deleted from the primary.
        /// </summary>
        private static readonly List<TimeBoundTableInfo> TablesToCopy = new List<TimeBoundTableInfo>
        {
            new TimeBoundTableInfo("DetachedPackageDuration", "EndTime"),
            new TimeBoundTableInfo("ErrorEvent", "EventTime"),
            new TimeBoundTableInfo("GlobalOverdraftChangedEvent", "EventTime"),
            new TimeBoundTableInfo("LicenseCount", "EndTime"),
            new TimeBoundTableInfo("PermissionDuration", "RemovalTime"),
            new TimeBoundTableInfo("RestoredFromBackupEvent", "EventTime"),
            new TimeBoundTableInfo("SeatAssignmentCount", "EndTime"),
            new TimeBoundTableInfo("CheckoutDuration", "CheckoutTime", "CheckinTime IS NULL"),
        };
        private static readonly List<TimeBoundParentChildTableInfo> ParentChildTablesToCopy = new List<TimeBoundParentChildTableInfo>
        {
            new TimeBoundParentChildTableInfo("CheckoutDuration", "CheckinTime", "Checkout_GUID", "CheckoutComponent"),
        };
        /// <summary>
        /// Copied whole into the archive on every chunk and never deleted from the primary.
        /// </summary>
        private static readonly List<string> TablesToFullyReplicate = new List<string>
        {
            "LicenseInfo",
            "InstallNewLicenseFileEvent",
        };

        /// <summary>
        /// Reading either threshold loads both on first use; later registry changes are not picked
        /// up.
        /// </summary>
        private static long MaxThresholdInBytes
        {
            get
            {
                if (!maxThresholdInBytes.HasValue)
                {
                    CalculateArchiveThresholds();
                }

                return maxThresholdInBytes.Value;
            }
        }

        private static long MinThresholdInBytes
        {
            get
            {
                if (!minThresholdInBytes.HasValue)
                {
                    CalculateArchiveThresholds();
                }

                return minThresholdInBytes.Value;
            }
        }

        private static bool IsDatabaseFileSizeAboveMaxThreshold(string databaseFile)
        {
            long size = GetFileSize(databaseFile);
            bool isSizeMoreThanThreshold = size > MaxThresholdInBytes;

            Logger.Trace("Current database {0}. size: {1}. Max threshold: {2}", databaseFile, size, MaxThresholdInBytes);
            return isSizeMoreThanThreshold;
        }

        /// <summary>
        /// Reads both thresholds from the registry, using the defaults when a value is absent. Each
        /// value must unbox as a long, so a missing key (null) or another value type throws, and
        /// both revert to the defaults. Example: max 5,000,000,000 with min 4,000,000,000 caps max
        /// to 3,500,000,000, which is now below min, so both reset. Max 5,000,000,000 with min
        /// 1,000,000,000 gives 3,500,000,000 and 1,000,000,000.
        /// </summary>
        private static void CalculateArchiveThresholds()
        {
            try
            {
                maxThresholdInBytes = (long)Registry.GetValue(VlmKey, "MaxThresholdInBytes", DefaultMaxThresholdInBytes);
                minThresholdInBytes = (long)Registry.GetValue(VlmKey, "MinThresholdInBytes", DefaultMinThresholdInBytes);

                // Confirming that max threshold can never exceed 3500000000 bytes.
                if (maxThresholdInBytes > DefaultMaxThresholdInBytes)
                {
                    maxThresholdInBytes = DefaultMaxThresholdInBytes;
                }

                // Extreme case scenario validation
                if ((maxThresholdInBytes < minThresholdInBytes))
                {
                    maxThresholdInBytes = DefaultMaxThresholdInBytes;
                    minThresholdInBytes = DefaultMinThresholdInBytes;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error in getting archival thresholds from registry. Error message: {0}", ex.ToString());

                // Assigning default values
                maxThresholdInBytes = DefaultMaxThresholdInBytes;
                minThresholdInBytes = DefaultMinThresholdInBytes;
            }
        }

        /// <summary>
        /// Proposes the 30 days after the primary's oldest end date. If that reaches now and the
        /// file is above max, the end is pulled back to one day before now; if it still reaches
        /// now, null is returned. Examples: oldest end 60 days ago gives 60 to 30 days ago; 10 days
        /// ago and above max gives 10 days to 1 day ago; 10 days ago and not above max gives null.
        /// </summary>
        private static TimePeriod GetNextTimeChunk(LongTermDataReader reader)
        {
            DateTime oldestEndDateInPrimaryDB = reader.GetOldestEndDate();
            DateTime proposedNewEndDate = oldestEndDateInPrimaryDB + ChunkSize;

            if (proposedNewEndDate >= DateTime.UtcNow && IsDatabaseFileSizeAboveMaxThreshold(reader.FilePath))
            {
                proposedNewEndDate = DateTime.UtcNow.AddDays(-1);
            }

            if (proposedNewEndDate >= DateTime.UtcNow)
            {
                return null;
            }

            return new TimePeriod(oldestEndDateInPrimaryDB, proposedNewEndDate);
        }
    }
}
