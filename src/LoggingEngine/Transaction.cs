/*
 * Wraps an SQLite transaction so that commit, rollback and dispose are each handed to a callback
 * supplied by the creator instead of running directly. The creator thereby controls how each of
 * these calls executes.
 */
using System;
using System.Data.SQLite;
using TELRAVIK.VLM.LoggingEngine;

namespace TELRAVIK.VLM.LoggingEngine
{
    /// <summary>
    /// This class is used for batching datalog entries together in the SQLite database.
    /// </summary>
    public sealed class Transaction : IDisposable
    {
        private readonly SQLiteTransaction transaction;
        private readonly Action<Action> serializerCallback;

        internal Transaction (SQLiteTransaction transaction, Action<Action> serializerCallback)
        {
            this.transaction = transaction;
            this.serializerCallback = serializerCallback;
            // Recorded in UTC when the wrapper is built.
            this.TransactionStartTime = DateTime.UtcNow;
        }

        internal DateTime TransactionStartTime { get; private set; }

        /// <summary>
        /// Lets a wrapper be passed wherever an SQLiteTransaction is expected.
        /// </summary>
        public static implicit operator SQLiteTransaction (Transaction transaction)
        {
            return ToSqliteTransaction(transaction);
        }

        public static SQLiteTransaction ToSqliteTransaction(Transaction transaction)
        {
            // A null wrapper converts to null rather than throwing.
            if (transaction == null)
            {
                return null;
            }
            return transaction.transaction;
        }

        public void Commit()
        {
            this.serializerCallback (() => this.transaction.Commit ());
        }

        public void Rollback()
        {
            this.serializerCallback (this.transaction.Rollback);
        }

        public void Dispose()
        {
            // Disposal goes through the same callback as commit and rollback.
            this.serializerCallback (this.transaction.Dispose);
        }
    }
}
