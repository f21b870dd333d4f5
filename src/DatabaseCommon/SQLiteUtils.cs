/*
 * Locates, opens, creates, recreates and upgrades the SQLite files of the logging engine, and
 * gives the database classes extension methods to read rows, insert records by position and map
 * nullable values. Every connection comes from GetNewConnection, which stores dates as tick counts
 * and GUIDs as text. Creating a database runs the schema statements for its type, then inserts its
 * DatabaseInfo row and commits. Upgrading runs the primary database's statements first, then those
 * of each archive listed in its LinkedDatabase table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using TELRAVIK.VLM.LoggingEngine;

namespace TELRAVIK.VLM.DatabaseCommon
{
    /// <summary>
    /// Shared helpers for the SQLite databases of the logging engine: where they live, how they are opened and created,
    /// and the extension methods the database classes use on their commands and connections.
    /// </summary>
    internal static class SQLiteUtils
    {
        /// <summary>
        /// Written as the Type column of DatabaseInfo by its number, so existing members must keep
        /// their values.
        /// </summary>
        public enum DatabaseType : byte
        {
            Primary = 0,
            Archive,
            Agreement,
        }

        public enum CheckinSource : byte
        {
            Normal = 0,
            Client,
            Software,
            ArchiveByAdministrator,
        }

        /// <summary>Successful checkout results; denied checkouts store the FlexNet error code (negative) instead.</summary>
        public enum CheckoutResult
        {
            Success = 0,
            SuccessViaDisconnection,
            SuccessDisconnect,
        }

        public enum SqliteNativeError
        {
            /// <summary>
            /// SQLite's primary result code for a constraint violation, compared with the low byte
            /// of an extended error code.
            /// </summary>
            SQLITE_CONSTRAINT = 19,
        }

        public const string DatabaseExtension = ".db";

        /// <summary>
        /// The version of the assembly holding this class, written as VlmVersion into each new
        /// DatabaseInfo row.
        /// </summary>
        public static Version CurrentVersion
        {
            get { return typeof(SQLiteUtils).Assembly.GetName().Version; }
        }

        /// <summary>
        /// Checks only that the file exists, not that it holds a valid database.
        /// </summary>
        public static bool IsPrimaryDatabaseExists
        {
            get { return File.Exists(PrimaryDatabaseFilePath); }
        }

        // The primary database lives in the CommonAppDataPath folder, read at each use so that a changed setting takes effect.
        private static string PrimaryDatabaseFilePath
        {
            get { return Path.Combine(Logger.CommonAppDataPath, "nivlm" + DatabaseExtension); }
        }

        public static string FormatString(string format, params object[] args)
        {
            return String.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// A null path opens the primary database.
        /// </summary>
        public static SQLiteConnection GetNewConnection(string filePath = null)
        {
            // Ticks stores DateTime values as Int64 tick counts; BinaryGUID false stores GUIDs as
            // text, matching the DbType.String GUID parameters used throughout.
            var connectionString = new SQLiteConnectionStringBuilder
            {
                DataSource = filePath ?? PrimaryDatabaseFilePath,
                DateTimeFormat = SQLiteDateFormats.Ticks,
                BinaryGUID = false,
                Flags = SQLiteConnectionFlags.Default | SQLiteConnectionFlags.UseConnectionTypes,
            }.ConnectionString;

            var connection = new SQLiteConnection(connectionString);
            connection.Open();
            // With UseConnectionTypes set, columns declared as datetime are treated as Int64,
            // matching the tick counts the Int64 parameters write.
            connection.AddTypeMapping("datetime", DbType.Int64, false);
            return connection;
        }

        public static void CreateEmptyPrimaryDatabase(string filePath = null, SQLiteConnection connection = null)
        {
            filePath = filePath ?? PrimaryDatabaseFilePath;
            // CreateDirectory does nothing when the folder exists; it ensures SQLite can create
            // the file.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            // When the caller passes a connection, newConnection is null and the using block
            // disposes nothing, so the caller keeps ownership.
            using (var newConnection = connection == null ? GetNewConnection(filePath) : null)
            {
                CreateDatabase(connection ?? newConnection, DatabaseSchema.GetPrimaryCreationSql(), DatabaseType.Primary, DateTime.UtcNow, null);
            }
        }

        public static void CreateEmptyArchiveDatabase(ArchiveDatabaseInfo archiveDatabaseInfo)
        {
            using (var connection = GetNewConnection(archiveDatabaseInfo.FilePath))
            {
                // An archive starts with both end dates set to the newest end date of the data it
                // holds.
                CreateDatabase(connection, DatabaseSchema.GetArchiveCreationSql(), DatabaseType.Archive, archiveDatabaseInfo.NewestEndDate, archiveDatabaseInfo.NewestEndDate);
            }
        }

        public static void CreateEmptyAgreementDatabase(string filePath)
        {
            using (var connection = GetNewConnection(filePath))
            {
                CreateDatabase(connection, DatabaseSchema.GetAgreementCreationSql(), DatabaseType.Agreement, DateTime.UtcNow, null);
            }
        }

        /// <summary>Drops every table of the database file and makes it a new, empty primary database.</summary>
        public static void RecreatePrimaryDatabaseTables(string filePath)
        {
            using (var connection = GetNewConnection(filePath))
            {
                List<string> tableNames;
                using (var command = connection.CreateCommand())
                {
                    // Tables whose names start with sqlite_ are SQLite's own and cannot be
                    // dropped, so they are excluded.
                    command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
                    // ToList reads every name and closes the reader before any DROP statement runs
                    // on the same connection.
                    tableNames = command.ExecuteReaderAsEnumerator(row => row.GetString(0)).ToList();
                }

                ExecuteAll(connection, tableNames.Select(tableName => FormatString("DROP TABLE {0}", tableName)));
                // Reuses the open connection; the folder already exists because the file was
                // opened.
                CreateEmptyPrimaryDatabase(filePath, connection);
            }
        }

        public static void UpgradeAllDatabases(Version upgradeFrom, string filePath)
        {
            using (var connection = GetNewConnection(filePath))
            {
                ExecuteAll(connection, DatabaseSchema.GetPrimaryUpgradeSql(upgradeFrom));

                // The list is read after the primary upgrade statements have run, and each archive
                // is upgraded through its own connection.
                foreach (var archiveDatabase in connection.GetLinkedArchiveDatabases())
                {
                    using (var archiveConnection = GetNewConnection(archiveDatabase.FilePath))
                    {
                        ExecuteAll(archiveConnection, DatabaseSchema.GetArchiveUpgradeSql(upgradeFrom));
                    }
                }
            }
        }

        public static void ShrinkDatabase(SQLiteConnectionAdapter connection)
        {
            using (var command = connection.Connection.CreateCommand())
            {
                // VACUUM rebuilds the file to reclaim free pages; SQLite refuses it inside an open
                // transaction.
                command.CommandText = "VACUUM";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>The archives linked to a primary database; none for a database without a LinkedDatabase table (archive, agreement).</summary>
        public static IEnumerable<ArchiveDatabaseInfo> GetLinkedArchiveDatabases(this SQLiteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'LinkedDatabase'";
                // Archive and agreement databases have no LinkedDatabase table, so checking first
                // avoids a failing query.
                if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                {
                    return new List<ArchiveDatabaseInfo>();
                }

                command.CommandText = "SELECT LinkedDatabase_GUID, NewestEndDateInDatabase, Filename FROM LinkedDatabase";
                // ToList runs the query before the command is disposed; a lazy sequence would run
                // against a disposed command. The primary's file name is passed along with each
                // row.
                return command.ExecuteReaderAsEnumerator(row => new ArchiveDatabaseInfo(row, connection.FileName)).ToList();
            }
        }

        /// <summary>
        /// Inserts the record into the table by column position. The command's text and parameters are built when the text is empty,
        /// so that one command can insert many records of the same table. Rows that conflict with existing ones replace them.
        /// </summary>
        public static void InsertDataRecord(this SQLiteCommand command, string tableName, IDataRecord record)
        {
            // The text is built only once, so a command must not be reused with another table. For
            // a record of 3 fields the text is "INSERT OR REPLACE INTO T VALUES (@p0, @p1, @p2)",
            // and the record's field order must match the table's column order.
            if (String.IsNullOrEmpty(command.CommandText))
            {
                command.Parameters.Clear();
                var parameterNames = Enumerable.Range(0, record.FieldCount).Select(index => FormatString("@p{0}", index)).ToList();
                command.CommandText = FormatString("INSERT OR REPLACE INTO {0} VALUES ({1})", tableName, String.Join(", ", parameterNames));
                foreach (var parameterName in parameterNames)
                {
                    command.Parameters.Add(new SQLiteParameter(parameterName));
                }
            }

            for (int index = 0; index < record.FieldCount; ++index)
            {
                // Parameters are filled by index, matching @p0, @p1 and so on.
                command.Parameters[index].Value = record.GetValue(index);
            }
            command.ExecuteNonQuery();
        }

        public static IEnumerable<IDataRecord> ExecuteReaderAsEnumerator(this SQLiteCommand command)
        {
            using (var reader = command.ExecuteReader())
            {
                // Each item is the same reader object, valid only until the next row is read, so
                // callers must copy values before moving on. The reader is closed when enumeration
                // ends or the enumerator is disposed.
                while (reader.Read())
                    yield return reader;
            }
        }

        public static IEnumerable<T> ExecuteReaderAsEnumerator<T>(this SQLiteCommand command, Func<IDataRecord, T> selector)
        {
            return command.ExecuteReaderAsEnumerator().Select(selector);
        }

        /// <summary>Executes the command and returns the rows changed, or 0 when SQLite fails with the provided error.</summary>
        public static int ExecuteNonQueryAndIgnoreExceptions(this SQLiteCommand command, SqliteNativeError ignoredError)
        {
            try
            {
                return command.ExecuteNonQuery();
            }
            catch (SQLiteException exception) when ((exception.ErrorCode & 0xFF) == (int)ignoredError)
            {
                return 0;
            }
        }

        public static object AsDBNullable(this DateTime? value)
        {
            // Tick counts match the Ticks date format of every connection.
            return value.HasValue ? (object)value.Value.Ticks : DBNull.Value;
        }

        public static object AsDBNullable(this bool? value)
        {
            return value.HasValue ? (object)value.Value : DBNull.Value;
        }

        private static void CreateDatabase(SQLiteConnection connection, IEnumerable<string> creationSql, DatabaseType type, DateTime oldestEndDate, DateTime? newestEndDate)
        {
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The schema statements run first so that the DatabaseInfo table the insert
                // targets exists.
                ExecuteAll(connection, creationSql);

                command.CommandText = @"INSERT INTO DatabaseInfo (DatabaseInfo_GUID, VlmVersion, OldestEndDateInDatabase, NewestEndDateInDatabase, Type)
                                        VALUES (@ID, @VlmVersion, @OldestEndDateInDatabase, @NewestEndDateInDatabase, @Type)";
                command.Parameters.Add("@ID", DbType.String).Value = Guid.NewGuid();
                command.Parameters.Add("@VlmVersion", DbType.String, 32).Value = CurrentVersion.ToString();
                command.Parameters.Add("@OldestEndDateInDatabase", DbType.Int64).Value = oldestEndDate.Ticks;
                command.Parameters.Add("@NewestEndDateInDatabase", DbType.Int64).Value = newestEndDate.AsDBNullable();
                command.Parameters.Add("@Type", DbType.Int64).Value = type;
                command.ExecuteNonQuery();

                // If anything throws before this, disposing the uncommitted transaction rolls it
                // back.
                transaction.Commit();
            }
        }

        private static void ExecuteAll(SQLiteConnection connection, IEnumerable<string> sqlStatements)
        {
            // One command is reused with its text replaced; statements run in the given order, and
            // the first failure propagates and stops the rest.
            using (var command = connection.CreateCommand())
            {
                foreach (var sqlStatement in sqlStatements)
                {
                    command.CommandText = sqlStatement;
                    command.ExecuteNonQuery();
                }
            }
        }
    }

    /// <summary>A disposable holder of a connection to a database file.</summary>
    internal sealed class SQLiteConnectionAdapter : IDisposable
    {
        /// <summary>
        /// The connection is opened at once; a null path opens the primary database.
        /// </summary>
        public SQLiteConnectionAdapter(string filePath)
        {
            Connection = SQLiteUtils.GetNewConnection(filePath);
        }

        public SQLiteConnection Connection { get; private set; }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
