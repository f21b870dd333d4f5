/*
 * Traces an error message and inserts it into the ErrorEvent table of a SQLite database, skipping
 * repeats from the same origin within a day. An instance bound to a path opens and closes a
 * connection per report. One bound to a connection reuses that connection while it is open and
 * otherwise falls back to its file name. Only SQLiteException from the insert is caught.
 */
using System;
using System.Data;
using TELRAVIK.VLM.DatabaseCommon;
using System.Data.SQLite;

namespace TELRAVIK.VLM.LoggingEngine
{
    class ErrorLogger
    {
        public ErrorLogger(string className, string filePath)
        {
            this.className = className;
            this.filePath = filePath;
        }

        // Reports through the writer's own connection while it is open: SQLite lets no other connection write while that one holds a transaction.
        public ErrorLogger(string className, SQLiteConnection connection)
            : this(className, connection.FileName)
        {
            this.connection = connection;
        }

        public void Report(string functionName, string formatMessage, params object[] args)
        {
            string errorMessage = className + "::" + functionName + Environment.NewLine + SQLiteUtils.FormatString(formatMessage, args);
            Logger.Trace(errorMessage);

            try
            {
                // When the shared connection is open, the local one is null, so the using disposes
                // nothing and the shared connection stays open for its owner; otherwise a new
                // connection to filePath is opened and closed here.
                using (SQLiteConnection connection = this.connection?.State == ConnectionState.Open ? null : SQLiteUtils.GetNewConnection(filePath))
                {
                    using (SQLiteCommand command = (connection ?? this.connection).CreateCommand())
                    {
                        // The row is inserted unless an existing row with the same OriginHash has
                        // (new time minus its time) below one day; both tick values are cut down
                        // to seconds and shifted so SQLite's 'unixepoch' modifier can turn them
                        // into Julian days.
                        command.CommandText = @"INSERT INTO ErrorEvent (ErrorEvent_GUID, EventTime, ErrorDump, OriginHash)
                                        SELECT @ErrorEvent_GUID, @EventTime, @ErrorDump, @OriginHash
                                        WHERE NOT EXISTS (SELECT *
                                                          FROM ErrorEvent
                                                          WHERE OriginHash = @OriginHash AND (JULIANDAY(datetime(@EventTime/10000000 - 62135596800, 'unixepoch')) - JULIANDAY(datetime(EventTime/10000000 - 62135596800, 'unixepoch'))) < 1
                                                          ORDER BY EventTime)";
                        command.Parameters.Add("@ErrorEvent_GUID", DbType.String).Value = Guid.NewGuid().ToString();
                        command.Parameters.Add("@EventTime", DbType.Int64).Value = DateTime.UtcNow.Ticks;
                        command.Parameters.Add("@ErrorDump", DbType.String).Value = errorMessage;
                        // The hash covers the class, the function and the unformatted message, so
                        // the same call site with different arguments counts as a repeat.
                        command.Parameters.Add("@OriginHash", DbType.Int64).Value = (className + functionName + formatMessage).GetHashCode();

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SQLiteException exp)
            {
                Logger.LogException("Exception occurred while logging error to the error table.", exp);
            }
        }

        private readonly string className;
        private readonly string filePath;
        private readonly SQLiteConnection connection;
    }
}
