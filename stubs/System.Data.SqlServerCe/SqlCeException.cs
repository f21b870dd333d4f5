// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which no package registry serves.
// It holds only the members that Logger.LogException reads: SqlCeException.Errors and each SqlCeError's Message and NativeError.
using System;
using System.Collections.Generic;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeError
    {
        public SqlCeError(string message, int nativeError)
        {
            Message = message;
            NativeError = nativeError;
        }

        public string Message { get; private set; }
        public int NativeError { get; private set; }
    }

    public sealed class SqlCeException : Exception
    {
        public SqlCeException(string message, IEnumerable<SqlCeError> errors)
            : base(message)
        {
            Errors = new List<SqlCeError>(errors);
        }

        /// <summary>
        /// Errors is a plain list here, where SQL Server Compact gives a SqlCeErrorCollection.
        /// </summary>
        public IList<SqlCeError> Errors { get; private set; }
    }
}
