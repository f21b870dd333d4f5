using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using TELRAVIK.VLM.DatabaseCommon;


namespace TELRAVIK.VLM.LoggingEngine
{
   /// <summary>
   /// Class representing linked archive database information.
   /// Linked archive database files are named by the GUID of the archive database. Linked archive database info is stored in the
   /// linked_database table which cotains rows with the GUID, newest end date and database file name.
   /// </summary>
   internal class ArchiveDatabaseInfo
   {
      public Guid Id { get; private set; }
      public DateTime NewestEndDate { get; private set; }
      public string FilePath { get; private set; }

      /// <summary>
      /// Construct info for a new archive database file.
      /// </summary>
      /// <param name="id">Id of the archive database</param>
      /// <param name="newestEndDate">The newest end date of the logging instances contained in the archive database.</param>
      /// <param name="primaryFilePath">file path of the primary/current database</param>
      public ArchiveDatabaseInfo(Guid id, DateTime newestEndDate, string primaryFilePath)
      {
         Id = id;
         NewestEndDate = newestEndDate;
         // The archive file always sits next to the primary database. Its name is a fixed prefix,
         // a hyphen and the id as 32 hex digits without hyphens. For example, id
         // 00112233-4455-6677-8899-aabbccddeeff gives "...-00112233445566778899aabbccddeeff" plus
         // the extension. The invariant culture keeps the name the same whatever the locale.
         FilePath = Path.Combine(Path.GetDirectoryName(primaryFilePath),
                                 "nivlm" + '-' + Id.ToString("N", CultureInfo.InvariantCulture) + SQLiteUtils.DatabaseExtension);
      }

      /// <summary>
      /// Construct info for an existing archive database file.
      /// </summary>
      /// <param name="linkedDatabaseRow">The database file entry, typically from the link databases table.</param>
      /// <param name="primaryFilePath">file path of the primary/current database</param>
      public ArchiveDatabaseInfo(IDataRecord linkedDatabaseRow, string primaryFilePath)
      {
         // Columns are read by position, so the row must have the id, the newest end date and the
         // file name in that order.
         Id = linkedDatabaseRow.GetGuid(0);
         NewestEndDate = linkedDatabaseRow.GetDateTime(1);
         // The stored name is joined to the primary's directory, so archives move with the
         // primary; an absolute stored path replaces the directory instead.
         FilePath = Path.Combine(Path.GetDirectoryName(primaryFilePath), linkedDatabaseRow.GetString(2));
      }
   }
}
