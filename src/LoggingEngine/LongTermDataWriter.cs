/*
 * Wraps one SQLite connection to a database file for bulk inserts. Callers open a transaction with
 * BeginTransaction and pass it to each Set method, so the inserted rows and the newest end date
 * commit or roll back together. NewestEndDate reads outside any transaction, and disposing closes
 * the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TELRAVIK.VLM.DatabaseCommon;
using System.Data.SQLite;
namespace TELRAVIK.VLM.LoggingEngine
{
    internal sealed class LongTermDataWriter : IDisposable
    {
        public LongTermDataWriter(String filePath)
        {
            // The connection belongs to this object and is closed only by Dispose.
            connection = SQLiteUtils.GetNewConnection(filePath);
        }

        public SQLiteTransaction BeginTransaction()
        {
            return connection.BeginTransaction();
        }

        /// <summary>
        /// Expects DatabaseInfo to hold a row whose NewestEndDateInDatabase is an integer tick
        /// count; the scalar is parsed from its string form back into a DateTime.
        /// </summary>
        public DateTime NewestEndDate
        {
            get
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"SELECT NewestEndDateInDatabase
                                        FROM DatabaseInfo";
                    return new DateTime(long.Parse(command.ExecuteScalar().ToString()));
                }
            }
        }

        /// <summary>
        /// There is no WHERE clause, so every DatabaseInfo row gets the tick value.
        /// </summary>
        public void SetNewestEndDate(DateTime newestEndDate, SQLiteTransaction transaction)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"UPDATE DatabaseInfo
                                    SET NewestEndDateInDatabase = @NewestEndDateInDatabase";
                command.Parameters.Add("@NewestEndDateInDatabase", DbType.Int64).Value = newestEndDate.Ticks;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One command is reused for every record, and rows are inserted as data is enumerated, so
        /// an empty sequence inserts nothing.
        /// </summary>
        public void SetTableData(String tableName, IEnumerable<IDataRecord> data, SQLiteTransaction transaction)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                foreach (IDataRecord record in data)
                {
                    SQLiteUtils.InsertDataRecord(command, tableName, record);
                }
            }
        }

        /// <summary>
        /// Each parent row is inserted before its child rows, and each table goes through its own
        /// reused command.
        /// </summary>
        public void SetParentAndChildTableData(String parentTableName, String childTableName, IEnumerable<Tuple<IDataRecord, IEnumerable<IDataRecord>>> data, SQLiteTransaction transaction)
        {
            using (SQLiteCommand parentCommand = connection.CreateCommand())
            using (SQLiteCommand childCommand = connection.CreateCommand())
            {
                parentCommand.Transaction = transaction;
                childCommand.Transaction = transaction;

                foreach (Tuple<IDataRecord, IEnumerable<IDataRecord>> parentAndChildData in data)
                {
                    SQLiteUtils.InsertDataRecord(parentCommand, parentTableName, parentAndChildData.Item1);

                    foreach (IDataRecord record in parentAndChildData.Item2)
                    {
                        SQLiteUtils.InsertDataRecord(childCommand, childTableName, record);
                    }
                }
            }
        }

        public void Dispose()
        {
            connection.Dispose();
            GC.SuppressFinalize(this);
        }

        readonly SQLiteConnection connection;
    }
}
