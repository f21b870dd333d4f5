namespace TELRAVIK.VLM.LoggingEngine
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using TELRAVIK.VLM.DatabaseCommon;

    /// <summary>
    /// Class representing an agreement log used for implementing the VLA support model.
    /// </summary>
    public static class AgreementLog
    {
        private const string TablesElementTag = "tables";
        private const string TablesVersionAttributeTag = "version";
        private const string TablesServiceIdAttributeTag = "serviceId";
        private const string TablesServiceExpirationDateAttributeTag = "serviceExpirationDate";
        private const string TablesGenerationDateAttributeTag = "generationDate";
        private const string TablesStartDataDateAttributeTag = "startDataDate";
        private const string TablesEndDataDateAttributeTag = "endDataDate";
        private const string TableElementTag = "table";
        private const string TableNameAttributeTag = "name";
        private const string FieldsElementTag = "fields";
        private const string FieldElementTag = "field";
        private const string FieldIdAttributeTag = "id";
        private const string FieldTypeAttributeTag = "type";
        private const string DataElementTag = "data";
        private const string RecordElementTag = "r";

        /// <summary>
        /// Shared by both generators. The constraints limit LicenseCount and SeatAssignmentCount to
        /// their open rows. The full log gets the closed rows of those tables through the
        /// time-bound lists.
        /// </summary>
        private static readonly List<TableInfo> PartialAndFullTablesToCopy = new List<TableInfo>
        {
            new TableInfo("ContractPeriod"),
            new TableInfo("LicenseCount", "EndTime IS NULL"),
            new TableInfo("LicenseInfo"),
            new TableInfo("PermissionCurrent"),
            new TableInfo("SeatAssignmentCount", "EndTime IS NULL"),
        };

        /// <summary>
        /// Generates a new agreement log (generated with data spanning a time period, which is typically 1 year) from the primary database as well as any
        /// relevant archive databases.
        /// </summary>
        /// <param name="agreementLogPath">The file path of the agreement log to be created.</param>
        /// <param name="serviceId">The service ID for inclusion in the agreement log.</param>
        /// <param name="currentContractExpiration">
        /// Current contract ending date to be included in the generated agreement log file. If there is no contract or
        /// contract expiration information, pass <see langword="null"/>.
        /// </param>
        /// <param name="startTimeUtc">Agreement log start time (Coordinated Universal Time).</param>
        /// <param name="endTimeUtc">Agreement log end time (Coordinated Universal Time).</param>
        /// <param name="adminInfo">Administrator contact information.</param>
        /// <param name="customFieldInfos">Contains custom field names and special custom field association for those fields.</param>
        /// <param name="clients">The license server clients including user names and computers included in these names.</param>
        /// <param name="cancelToken">Cancellation token to periodically validate during processing to ensure it hasn't been cancelled.</param>
        /// <returns>Whether agreement log generation succeeded or not (and the reason for failures).</returns>
        public static GenerateAgreementLogResult GenerateFull(string agreementLogPath, string serviceId, DateTime? currentContractExpiration, DateTime startTimeUtc, DateTime endTimeUtc, AdminInfo adminInfo, IEnumerable<CustomFieldInfo> customFieldInfos, IEnumerable<Client> clients, CancellationToken cancelToken)
        {
            try
            {
                using (var agreementLogXmlWriter = XmlWriter.Create(agreementLogPath))
                {
                    agreementLogXmlWriter.WriteStartDocument();
                    agreementLogXmlWriter.WriteStartElement(TablesElementTag);
                    agreementLogXmlWriter.WriteAttributeString(TablesVersionAttributeTag, SQLiteUtils.CurrentVersion.ToString());
                    agreementLogXmlWriter.WriteAttributeString(TablesServiceIdAttributeTag, serviceId);
                    // A missing expiration is written as an empty attribute, not omitted.
                    agreementLogXmlWriter.WriteAttributeString(TablesServiceExpirationDateAttributeTag, currentContractExpiration.HasValue ? ToXmlStringValue(currentContractExpiration.Value) : string.Empty);
                    agreementLogXmlWriter.WriteAttributeString(TablesGenerationDateAttributeTag, ToXmlStringValue(DateTime.UtcNow));
                    agreementLogXmlWriter.WriteAttributeString(TablesStartDataDateAttributeTag, ToXmlStringValue(startTimeUtc));
                    agreementLogXmlWriter.WriteAttributeString(TablesEndDataDateAttributeTag, ToXmlStringValue(endTimeUtc));

                    InsertSupplementalAgreementData(agreementLogXmlWriter, adminInfo, customFieldInfos, clients, cancelToken);

                    IEnumerable<string> linkedArchiveDatabases;
                    using (var primaryConnection = SQLiteUtils.GetNewConnection())
                    {
                        CopyFromPrimaryDatabase(agreementLogXmlWriter, primaryConnection, startTimeUtc, endTimeUtc, cancelToken);
                        // Archives whose newest data ends before the window are skipped. The end
                        // of the window is not checked here; CopyTimeBoundData's conditions limit
                        // the rows.
                        linkedArchiveDatabases = SQLiteUtils.GetLinkedArchiveDatabases(primaryConnection)
                            .Where(archiveDatabase => archiveDatabase.NewestEndDate >= startTimeUtc)
                            .Select(archiveDatabase => archiveDatabase.FilePath);
                    }

                    // Archive tables follow the primary ones inside the same root element, so one
                    // table name can appear in several 'table' elements. ConvertXmlLogToDatabase
                    // inserts each of them into the same database table.
                    foreach (var linkedArchiveDatabasePath in linkedArchiveDatabases)
                    {
                        using (var archiveConnection = SQLiteUtils.GetNewConnection(linkedArchiveDatabasePath))
                            CopyFromArchiveDatabase(agreementLogXmlWriter, archiveConnection, startTimeUtc, endTimeUtc, cancelToken);
                    }

                    agreementLogXmlWriter.WriteEndElement();
                    agreementLogXmlWriter.WriteEndDocument();
                }

                return GenerateAgreementLogResult.Success;
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation through cancelToken, is reported as
                // GeneralError. A partly written file can remain at agreementLogPath.
                Logger.LogException("Exception while generating agreement log. ", ex);
                return GenerateAgreementLogResult.GeneralError;
            }
        }

        /// <summary>
        /// Generates a partial (supplemental) agreement log with non time-varying data that is only valid during the time the log is generated. The complete agreement log is
        /// typically generated first and then this one is generated after the complete one to provide current information about customer/client information and features
        /// the customer has access to.
        /// </summary>
        /// <param name="agreementLogPath">The file path of the agreement log to be created.</param>
        /// <param name="serviceId">The service ID for inclusion in the agreement log.</param>
        /// <param name="currentContractExpiration">
        /// Current contract ending date to be included in the generated agreement log file. If there is no contract or
        /// contract expiration information, pass <see langword="null"/>.
        /// </param>
        /// <param name="adminInfo">Administrator contact information.</param>
        /// <param name="customFieldInfos">Contains custom field names and special custom field association for those fields.</param>
        /// <param name="clients">The license server clients including user names and computers included in these names.</param>
        /// <param name="cancelToken">Cancellation token to periodically validate during processing to ensure it hasn't been cancelled.</param>
        /// <returns>Whether agreement log generation succeeded or not (and the reason for failures).</returns>
        public static GenerateAgreementLogResult GeneratePartial(string agreementLogPath, string serviceId, DateTime? currentContractExpiration, AdminInfo adminInfo, IEnumerable<CustomFieldInfo> customFieldInfos, IEnumerable<Client> clients, CancellationToken cancelToken)
        {
            try
            {
                // 'tables' element contents
                using (var agreementLogXmlWriter = XmlWriter.Create(agreementLogPath))
                {
                    agreementLogXmlWriter.WriteStartDocument();
                    agreementLogXmlWriter.WriteStartElement(TablesElementTag);
                    agreementLogXmlWriter.WriteAttributeString(TablesVersionAttributeTag, SQLiteUtils.CurrentVersion.ToString());
                    agreementLogXmlWriter.WriteAttributeString(TablesServiceIdAttributeTag, serviceId);
                    agreementLogXmlWriter.WriteAttributeString(TablesServiceExpirationDateAttributeTag, currentContractExpiration.HasValue ? ToXmlStringValue(currentContractExpiration.Value) : string.Empty);
                    agreementLogXmlWriter.WriteAttributeString(TablesGenerationDateAttributeTag, ToXmlStringValue(DateTime.UtcNow));

                    using (var primaryConnection = SQLiteUtils.GetNewConnection())
                    {
                        InsertSupplementalAgreementData(agreementLogXmlWriter, adminInfo, customFieldInfos, clients, cancelToken);
                        // Only current, non time-bound data. No start or end date attributes are
                        // written, so conversion uses the generation date for both.
                        CopyNonTimeBoundData(agreementLogXmlWriter, primaryConnection, PartialAndFullTablesToCopy, cancelToken);
                    }

                    agreementLogXmlWriter.WriteEndElement();
                    agreementLogXmlWriter.WriteEndDocument();
                }

                return GenerateAgreementLogResult.Success;
            }
            catch (Exception ex)
            {
                Logger.LogException("Exception while generating partial agreement log. ", ex);
                return GenerateAgreementLogResult.GeneralError;
            }
        }

        /// <summary>
        /// Converts an agreement XML log to an agreement database.
        /// </summary>
        /// <param name="agreementXmlLogPath">The file path of the XML agreement log to be converted.</param>
        /// <param name="agreementDatabasePath">The file path of the agreement database to be created.</param>
        /// <param name="cancelToken">Cancellation token to periodically validate during processing to ensure it hasn't been cancelled.</param>
        /// <param name="metadata">
        /// When the method returns this output parameter will be populated with the metadata if the XML log was converted successfully.
        /// </param>
        /// <returns>Whether conversion of the XML agreement log succeeded or not (and the reason for failures).</returns>
        public static GenerateAgreementLogResult ConvertXmlLogToDatabase(string agreementXmlLogPath, string agreementDatabasePath, CancellationToken cancelToken, out VlaLogMetadata metadata)
        {
            try
            {
                // File.Delete does not throw when the file is absent, so a first conversion needs
                // no existence check.
                File.Delete(agreementDatabasePath); // Delete the file in advance so that we don't spend time unnecessarily if this file already existed and it gets overwritten later.

                using (var agreementLogXmlReader = XmlReader.Create(agreementXmlLogPath))
                {
                    SQLiteUtils.CreateEmptyAgreementDatabase(agreementDatabasePath);
                    using (var agreementLogConnection = SQLiteUtils.GetNewConnection(agreementDatabasePath))
                    using (var command = agreementLogConnection.CreateCommand())
                    {
                        // Must run before ReadTablesFromXml, because it moves the reader onto the
                        // 'tables' element whose content is loaded next.
                        metadata = CopyMetaDataFromXmlToDatabase(agreementLogXmlReader, command);
                        foreach (var tableData in ReadTablesFromXml(agreementLogXmlReader))
                        {
                            // Checked only between tables; the rows of one table are inserted
                            // without further checks.
                            cancelToken.ThrowIfCancellationRequested();

                            command.CommandText = null; // Failing to reset the command text to null can lead to bad performance.
                            // tableData.Data is the lazy row stream from GetDataRows. Each record
                            // is consumed by InsertDataRecord before the next one is read.
                            foreach (var tableRow in tableData.Data)
                                SQLiteUtils.InsertDataRecord(command, tableData.Name, tableRow);
                        }
                    }
                }

                return GenerateAgreementLogResult.Success;
            }
            catch (SQLiteException ex)
            {
                // Only SQLite failures are caught here. The partial database is removed, and
                // metadata is set to null so the out parameter is assigned. XML, file and
                // cancellation exceptions reach the caller.
                File.Delete(agreementDatabasePath);
                metadata = null;
                Logger.LogException("Exception while generating agreement database from the specified xml agreement log.", ex);

                if (ex.ErrorCode == 13)
                    return GenerateAgreementLogResult.RangeTooLarge; // SQLite error code 13 is for "Disk Full".
                else
                    return GenerateAgreementLogResult.GeneralError;
            }
        }

        /// <summary>
        /// Writes the AdminInfo, CustomField, Client and CustomFieldData tables. The Guids are new
        /// on every call, so they link rows within one log but not between logs.
        /// </summary>
        private static void InsertSupplementalAgreementData(XmlWriter writer, AdminInfo adminInfo, IEnumerable<CustomFieldInfo> customFieldInfos, IEnumerable<Client> clients, CancellationToken cancelToken)
        {
            DataTable adminInfoTable = new DataTable("AdminInfo") { Locale = CultureInfo.InvariantCulture };
            adminInfoTable.Columns.Add("AdminInfo_GUID", typeof(Guid));
            adminInfoTable.Columns.Add("Name", typeof(string));
            adminInfoTable.Columns.Add("Email", typeof(string));
            adminInfoTable.Columns.Add("Phone", typeof(string));
            adminInfoTable.Columns.Add("Url", typeof(string));

            // Even though the AdminInfo table only ever has one row, we are adding it as a table in case we need to change this in future agreement logs.
            adminInfoTable.Rows.Add(Guid.NewGuid(),
                adminInfo.Name,
                adminInfo.Email,
                adminInfo.Phone,
                adminInfo.Url);

            WriteToXml(writer, adminInfoTable.TableName, adminInfoTable.GetDataRows());
            cancelToken.ThrowIfCancellationRequested();

            // The (arbitrary) Guid values generated here are used for giving a handle to the license server Ids (which can change over time) in the agreement log.
            var customFieldGuids = customFieldInfos.ToDictionary(info => info.Id, info => new { Guid = Guid.NewGuid(), info.Name, info.SpecialCustomField});
            var customFieldTable = new DataTable("CustomField") { Locale = CultureInfo.InvariantCulture };
            customFieldTable.Columns.Add("CustomField_GUID", typeof(Guid));
            customFieldTable.Columns.Add("Id", typeof(int));
            customFieldTable.Columns.Add("FieldName", typeof(string));
            customFieldTable.Columns.Add("SpecialCustomField", typeof(byte));
            foreach (var fieldGuid in customFieldGuids)
                customFieldTable.Rows.Add(fieldGuid.Value.Guid, fieldGuid.Key, fieldGuid.Value.Name, fieldGuid.Value.SpecialCustomField);

            WriteToXml(writer, customFieldTable.TableName, customFieldTable.GetDataRows());
            cancelToken.ThrowIfCancellationRequested();

            // The (arbitrary) Guid values generated here are used for giving a handle to the client Ids (which can change over time) in the agreement log.
            var clientGuids = clients.Select(client => new
            {
                Guid = Guid.NewGuid(),
                client.Name,
                client.IsUser,
                client.ComputerId,
                client.CustomFieldValues
            }).ToList();

            var clientTable = new DataTable("Client") { Locale = CultureInfo.InvariantCulture };
            clientTable.Columns.Add("Client_GUID", typeof(Guid));
            clientTable.Columns.Add("ClientName", typeof(string));
            clientTable.Columns.Add("IsUser", typeof(bool));
            clientTable.Columns.Add("ComputerId", typeof(string));
            foreach (var clientGuid in clientGuids)
                clientTable.Rows.Add(clientGuid.Guid, clientGuid.Name, clientGuid.IsUser, clientGuid.ComputerId);

            WriteToXml(writer, clientTable.TableName, clientTable.GetDataRows());
            cancelToken.ThrowIfCancellationRequested();

            var customFieldDataTable = new DataTable("CustomFieldData") { Locale = CultureInfo.InvariantCulture };
            customFieldDataTable.Columns.Add("CustomFieldData_GUID", typeof(Guid));
            customFieldDataTable.Columns.Add("Client_GUID", typeof(Guid));
            customFieldDataTable.Columns.Add("CustomField_GUID", typeof(Guid));
            customFieldDataTable.Columns.Add("Value", typeof(string));
            // clientGuids was materialized with ToList, so these are the same Guids written to the
            // Client table. A lazy sequence would run Guid.NewGuid again here, and the links would
            // point at no client. Blank or whitespace-only values get no row. A value whose Id is
            // missing from customFieldInfos throws KeyNotFoundException.
            foreach (var clientGuid in clientGuids)
                foreach (var customField in clientGuid.CustomFieldValues.Where(data => !string.IsNullOrWhiteSpace(data.Value)))
                    customFieldDataTable.Rows.Add(Guid.NewGuid(), clientGuid.Guid, customFieldGuids[customField.Id].Guid, customField.Value);

            WriteToXml(writer, customFieldDataTable.TableName, customFieldDataTable.GetDataRows());
        }

        private static void CopyNonTimeBoundData(XmlWriter writer, SQLiteConnection connection, IReadOnlyList<TableInfo> nonTimeBoundTables, CancellationToken cancelToken)
        {
            using (var command = connection.CreateCommand())
            {
                foreach (var nonTimeBoundTable in nonTimeBoundTables)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    // '1 = 1' stands in when there is no constraint, so the WHERE clause stays
                    // valid. Table names and constraints go into the SQL verbatim.
                    command.CommandText = SQLiteUtils.FormatString("SELECT * FROM {0} WHERE {1}", nonTimeBoundTable.TableName, nonTimeBoundTable.Constraint ?? "1 = 1");
                    WriteToXml(writer, nonTimeBoundTable.TableName, command.ExecuteReaderAsEnumerator());
                }
            }
        }

        private static void CopyTimeBoundData(XmlWriter writer, SQLiteConnection connection, TimeBoundDataSource timeBoundDataSource, CancellationToken cancelToken)
        {
            using (var command = connection.CreateCommand())
            {
                // Times are compared as Int64 tick counts, so time columns must hold
                // DateTime.Ticks; one day is 864,000,000,000 ticks. These parameters stay bound
                // while CommandText changes for each table below.
                command.Parameters.Add("@StartTime", DbType.Int64).Value = timeBoundDataSource.StartTimeUtc.Ticks;
                command.Parameters.Add("@EndTime", DbType.Int64).Value = timeBoundDataSource.EndTimeUtc.Ticks;

                foreach (var timeBoundTable in timeBoundDataSource.TimeBoundTables)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    // A row is kept when its interval overlaps the inclusive window: the lower
                    // bound is at or before @EndTime and the upper bound is at or after
                    // @StartTime. When both bounds name the same column, this becomes @StartTime
                    // <= EventTime <= @EndTime. A NULL bound makes the comparison NULL, so this
                    // query never returns rows with an open bound.
                    command.CommandText = SQLiteUtils.FormatString(
                        "SELECT * FROM {0} WHERE {1} <= @EndTime AND {2} >= @StartTime AND {3}",
                        timeBoundTable.TableName, timeBoundTable.LowerTimeBoundColumnName, timeBoundTable.UpperTimeBoundColumnName, timeBoundTable.Constraint ?? "1 = 1");
                    WriteToXml(writer, timeBoundTable.TableName, command.ExecuteReaderAsEnumerator());
                }

                // Some tables are related in a parent/child relationship.
                // Create the XML by spitting out time bound records from the parent table, and then also from the children tables that are joined to those records.
                foreach (var timeBoundParentChildTable in timeBoundDataSource.TimeBoundParentChildTables)
                {
                    cancelToken.ThrowIfCancellationRequested();

                    command.CommandText = SQLiteUtils.FormatString(
                        "SELECT * FROM {0} WHERE {1} <= @EndTime AND {2} >= @StartTime",
                        timeBoundParentChildTable.ParentTableName, timeBoundParentChildTable.ParentLowerTimeBoundColumnName, timeBoundParentChildTable.ParentUpperTimeBoundColumnName);
                    WriteToXml(writer, timeBoundParentChildTable.ParentTableName, command.ExecuteReaderAsEnumerator());

                    cancelToken.ThrowIfCancellationRequested();

                    // Child rows are selected through the same window test on their parent, so
                    // they match the parent rows written just above. KeyColumnName must exist in
                    // both tables.
                    command.CommandText = SQLiteUtils.FormatString("SELECT {0}.* FROM {0} INNER JOIN {1} ON {0}.{2} = {1}.{2} WHERE {1}.{3} <= @EndTime AND {1}.{4} >= @StartTime",
                        timeBoundParentChildTable.ChildTableName, timeBoundParentChildTable.ParentTableName, timeBoundParentChildTable.KeyColumnName, timeBoundParentChildTable.ParentLowerTimeBoundColumnName, timeBoundParentChildTable.ParentUpperTimeBoundColumnName);
                    WriteToXml(writer, timeBoundParentChildTable.ChildTableName, command.ExecuteReaderAsEnumerator());
                }
            }
        }

        private static void CopyFromPrimaryDatabase(XmlWriter writer, SQLiteConnection primaryConnection, DateTime startTimeUtc, DateTime endTimeUtc, CancellationToken cancelToken)
        {
            // Create lists of tables (and related tables) we are going to retain so we don't copy over any unnecessary data.
            List<TimeBoundTableInfo> timeBoundTablesToCopy = new List<TimeBoundTableInfo>();

            // Create quasi-time bound tables as entry/checkout durations are derived from entry/checkout times
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("CheckoutCurrentViaDisconnection", "CheckoutTime", "CheckoutTime"));
            // Only checkouts still open (CheckinTime NULL) that began inside the window. The
            // parent/child entry for CheckoutDuration below compares CheckinTime, which excludes
            // NULL rows, so the two sets never share a row.
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("CheckoutDuration", "CheckoutTime", "CheckoutTime", "CheckinTime IS NULL"));

            // Passing the @StartTime parameter as the upper bound makes the second comparison
            // always true. Every package that started at or before the end of the window is
            // included, whenever it ends.
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("DetachedPackageCurrent", "StartTime", "@StartTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("DetachedPackageDuration", "StartTime", "EndTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("ErrorEvent", "EventTime", "EventTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("GlobalOverdraftChangedEvent", "EventTime", "EventTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("InstallNewLicenseFileEvent", "EventTime", "EventTime"));
            // Only closed rows can pass here. Open rows (EndTime IS NULL) come from
            // PartialAndFullTablesToCopy, so the two 'table' elements together hold each row once.
            // SeatAssignmentCount is split the same way.
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("LicenseCount", "StartTime", "EndTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("PermissionDuration", "GrantTime", "RemovalTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("RestoredFromBackupEvent", "EventTime", "EventTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("SeatAssignmentCount", "StartTime", "EndTime"));

            // For each entry, parent rows in the window are written first, then the
            // CheckoutComponent rows joined to them on Checkout_GUID. CheckoutCurrent uses
            // CheckoutTime for both bounds, so only checkouts begun inside the window are
            // included.
            var timeBoundParentChildTablesToCopy = new List<TimeBoundParentChildTableInfo>
            {
                new TimeBoundParentChildTableInfo("CheckoutCurrent", "CheckoutTime", "CheckoutTime", "Checkout_GUID", "CheckoutComponent"),
                new TimeBoundParentChildTableInfo("CheckoutDuration", "CheckoutTime", "CheckinTime", "Checkout_GUID", "CheckoutComponent"),
            };

            var timeBoundDataSource = new TimeBoundDataSource(timeBoundTablesToCopy, timeBoundParentChildTablesToCopy, startTimeUtc, endTimeUtc);

            CopyNonTimeBoundData(writer, primaryConnection, PartialAndFullTablesToCopy, cancelToken);
            CopyTimeBoundData(writer, primaryConnection, timeBoundDataSource, cancelToken);
        }

        private static void CopyFromArchiveDatabase(XmlWriter writer, SQLiteConnection archiveConnection, DateTime startTimeUtc, DateTime endTimeUtc, CancellationToken cancelToken)
        {
            // Create lists of tables (and related tables) we are going to retain so we don't copy over any unnecessary data.
            var nonTimeBoundTablesToCopy = new List<TableInfo>
            {
                new TableInfo("LicenseInfo"),
                new TableInfo("InstallNewLicenseFileEvent"),
            };

            // Archives get no CheckoutCurrent or DetachedPackageCurrent tables. LicenseInfo and
            // InstallNewLicenseFileEvent are copied whole, with no time filter.
            List<TimeBoundTableInfo> timeBoundTablesToCopy = new List<TimeBoundTableInfo>();
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("DetachedPackageDuration", "StartTime", "EndTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("ErrorEvent", "EventTime", "EventTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("GlobalOverdraftChangedEvent", "EventTime", "EventTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("LicenseCount", "StartTime", "EndTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("PermissionDuration", "GrantTime", "RemovalTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("RestoredFromBackupEvent", "EventTime", "EventTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("SeatAssignmentCount", "StartTime", "EndTime"));
            timeBoundTablesToCopy.Add(new TimeBoundTableInfo("CheckoutDuration", "CheckoutTime", "CheckoutTime", "CheckinTime IS NULL"));

            var timeBoundParentChildTablesToCopy = new List<TimeBoundParentChildTableInfo>
            {
                new TimeBoundParentChildTableInfo("CheckoutDuration", "CheckoutTime", "CheckinTime", "Checkout_GUID", "CheckoutComponent"),
            };

            var timeBoundDataSource = new TimeBoundDataSource(timeBoundTablesToCopy, timeBoundParentChildTablesToCopy, startTimeUtc, endTimeUtc);

            CopyNonTimeBoundData(writer, archiveConnection, nonTimeBoundTablesToCopy, cancelToken);
            CopyTimeBoundData(writer, archiveConnection, timeBoundDataSource, cancelToken);
        }

        private static void WriteToXml(XmlWriter writer, string tableName, IEnumerable<IDataRecord> data)
        {
            writer.WriteStartElement(TableElementTag);
            writer.WriteAttributeString(TableNameAttributeTag, tableName);

            // The 'fields' and 'data' elements are written only when there is at least one row. An
            // empty table becomes a bare 'table' element.
            bool fieldsWritten = false;
            foreach (IDataRecord row in data)
            {
                if (!fieldsWritten) // Let's grab and write out the field information the first time when handling the first row.
                {
                    fieldsWritten = true;

                    writer.WriteStartElement(FieldsElementTag);

                    for (int fieldIndex = 0; fieldIndex < row.FieldCount; ++fieldIndex)
                    {
                        writer.WriteStartElement(FieldElementTag);
                        writer.WriteAttributeString(FieldIdAttributeTag, GetFieldIdTag(fieldIndex));
                        // The type comes from the first row. ReadTablesFromXml must be able to
                        // resolve it as System.<Name>.
                        writer.WriteAttributeString(FieldTypeAttributeTag, row.GetFieldType(fieldIndex).Name);
                        writer.WriteString(row.GetName(fieldIndex));
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();

                    writer.WriteStartElement(DataElementTag);
                }

                writer.WriteStartElement(RecordElementTag);
                for (int fieldIndex = 0; fieldIndex < row.FieldCount; ++fieldIndex)
                {
                    // Omitting the element is how null is encoded. An empty element reads back as
                    // an empty string instead.
                    if (row.IsDBNull(fieldIndex))
                        continue; // avoid outputting empty strings as writing null values are the default behavior
                    writer.WriteElementString(GetFieldIdTag(fieldIndex), ToXmlStringValue(row[fieldIndex]));
                }

                writer.WriteEndElement();
            }

            if (fieldsWritten)
                writer.WriteEndElement(); // end 'data' element

            writer.WriteEndElement(); // end 'table' element
        }

        private static IEnumerable<TableData> ReadTablesFromXml(XmlReader reader)
        {
            // Loads the 'tables' element that CopyMetaDataFromXmlToDatabase left the reader on, so
            // that call must come first. The whole element is held in memory; DataTables are then
            // built one at a time as the caller enumerates.
            var rootElement = XElement.Load(reader);
            foreach (var tableElement in rootElement.Elements(TableElementTag))
            {
                // A table with no rows was written without a 'fields' element. It comes back with
                // no columns and no rows and inserts nothing.
                DataTable table = new DataTable(tableElement.Attribute(TableNameAttributeTag).Value) { Locale = CultureInfo.InvariantCulture };

                // Create columns.
                Dictionary<string, DataColumn> tableColumns = new Dictionary<string, DataColumn>();
                foreach (XElement columnElement in tableElement.Descendants(FieldElementTag))
                {
                    var columnId = columnElement.Attribute(FieldIdAttributeTag).Value;
                    // Only the short type name was written (Int64, Guid, String and so on). The
                    // 'System.' prefix therefore resolves only types in the System namespace.
                    var type = Type.GetType("System." + columnElement.Attribute(FieldTypeAttributeTag).Value);
                    tableColumns[columnId] = table.Columns.Add(columnElement.Value, type);
                }

                // Create rows.
                foreach (XElement recordElement in tableElement.Descendants(RecordElementTag))
                {
                    var dataRow = table.NewRow();
                    // Nulls were written as absent elements, so the matching columns stay DBNull
                    // in the new row. An element name with no 'field' declaration throws
                    // KeyNotFoundException.
                    foreach (XElement recordFieldElement in recordElement.Elements())
                    {
                        DataColumn column = tableColumns[recordFieldElement.Name.LocalName];
                        dataRow[column] = FromXmlString(column.DataType, recordFieldElement.Value);
                    }

                    table.Rows.Add(dataRow);
                }

                yield return new TableData(table.TableName, table.GetDataRows());
            }
        }

        private static VlaLogMetadata CopyMetaDataFromXmlToDatabase(XmlReader reader, SQLiteCommand cmd)
        {
            VlaLogMetadata metaData = null;

            // Move to the 'tables' element which contains metadata about the data file.
            if (reader.ReadToFollowing(TablesElementTag))
            {
                cmd.CommandText = "UPDATE DatabaseInfo SET OldestEndDateInDatabase = @Start, NewestEndDateInDatabase = @End" ;
                // The command is reused for the later inserts, so earlier parameters are cleared
                // before this query's own are added.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@Start", DbType.Int64);
                cmd.Parameters.Add("@End", DbType.Int64);

                var startDateString = reader.GetAttribute(TablesStartDataDateAttributeTag);
                var endDateString = reader.GetAttribute(TablesEndDataDateAttributeTag);
                var agreementLogVersion = reader.GetAttribute(TablesVersionAttributeTag) ?? "0.0.0"; // Logs that didn't specify a version before 13.6 were version 0.0.0.
                // Convert.ToDateTime returns DateTime.MinValue for a missing attribute rather than
                // throwing.
                var generationDate = Convert.ToDateTime(reader.GetAttribute(TablesGenerationDateAttributeTag), CultureInfo.InvariantCulture);

                // Logs from GeneratePartial write no startDataDate or endDataDate. They always
                // take the generation-date branch, which gives a zero-length range.
                DateTime startDate;
                DateTime endDate;

                // Start date and end date are missing from some agreement logs in 13.5 and less.
                if (!String.IsNullOrEmpty(startDateString) && !String.IsNullOrEmpty(endDateString))
                {
                    startDate = Convert.ToDateTime(startDateString, CultureInfo.InvariantCulture);
                    endDate = Convert.ToDateTime(endDateString, CultureInfo.InvariantCulture);
                }
                else // Use whatever date we have until backend can correct the issue.
                    startDate = endDate = generationDate;

                // Stored as ticks, the same unit the time columns used when the log was generated.
                cmd.Parameters["@Start"].Value = startDate.Ticks;
                cmd.Parameters["@End"].Value = endDate.Ticks;

                metaData = new VlaLogMetadata(
                    reader.GetAttribute(TablesServiceIdAttributeTag),
                    generationDate,
                    startDate,
                    endDate,
                    new Version(agreementLogVersion));
                cmd.ExecuteNonQuery();
            }

            // null when the document has no 'tables' element; the DatabaseInfo update is then
            // skipped.
            return metaData;
        }

        private static string GetFieldIdTag(int fieldOrdinal)
        {
            // Field positions, not column names, become element names, so any column name can be
            // carried. The 'f' prefix keeps them valid XML names, which cannot begin with a digit;
            // f0, f1, f2 map to columns 0, 1, 2.
            return SQLiteUtils.FormatString("f{0}", fieldOrdinal);
        }

        private static string ToXmlStringValue(object obj)
        {
            // The 's' format is invariant and sortable, with no fraction and no zone designator.
            // 14:07:09.890 on 5 March 2021 becomes 2021-03-05T14:07:09, so sub-second precision
            // and DateTimeKind are lost on the way back.
            if (obj is DateTime)
                return ((DateTime)obj).ToString("s", CultureInfo.InvariantCulture);
            else
                return Convert.ToString(obj, CultureInfo.InvariantCulture);
        }

        private static object FromXmlString(Type type, string stringValue)
        {
            // Strings and dates are handled directly. Any other column type needs a public static
            // Parse(string), found by reflection (Int64, Guid, Boolean and so on); otherwise
            // InvalidCastException is thrown.
            if (type == typeof(string))
                return stringValue;
            else if (type == typeof(DateTime))
                return DateTime.Parse(stringValue, CultureInfo.InvariantCulture);

            // Try using the 'Parse' method.
            var parseMethod = type.GetMethod("Parse", new Type[] { typeof(string) });
            if (parseMethod != null && parseMethod.IsStatic)
                return parseMethod.Invoke(null, new object[] { stringValue });

            throw new InvalidCastException("Unknown type to convert to: " + type);
        }

        private static IEnumerable<IDataRecord> GetDataRows(this DataTable table)
        {
            // Yields the same reader object for every row, moved on to the next record each time.
            // A consumer must use each record before asking for the next one. Buffering the
            // sequence, for example with ToList, leaves every entry pointing at a reader that is
            // already past the last row. Nothing is read until enumeration starts, and the reader
            // is disposed when enumeration ends or is abandoned.
            using (var dataReader = table.CreateDataReader())
            {
                while (dataReader.Read())
                    yield return dataReader;
            }
        }

        /// <summary>
        /// Data wraps a single data reader, so it can be enumerated only once, in order.
        /// </summary>
        private class TableData
        {
            public TableData(string name, IEnumerable<IDataRecord> data)
            {
                Name = name;
                Data = data;
            }

            public string Name { get; }

            public IEnumerable<IDataRecord> Data { get; }
        }

        /// <summary>
        /// Constraint is a raw SQL condition placed after WHERE; null copies every row.
        /// </summary>
        private class TableInfo
        {
            public TableInfo(string tableName, string constraint = null)
            {
                TableName = tableName;
                Constraint = constraint;
            }

            public string TableName { get; }

            public string Constraint { get; }
        }

        private class TimeBoundTableInfo
        {
            public TimeBoundTableInfo(string tableName, string lowerTimeBoundColumn, string upperTimeBoundColumn, string constraint = null)
            {
                TableName = tableName;
                LowerTimeBoundColumnName = lowerTimeBoundColumn;
                UpperTimeBoundColumnName = upperTimeBoundColumn;
                Constraint = constraint;
            }

            public string TableName { get; }

            public string LowerTimeBoundColumnName { get; }

            public string UpperTimeBoundColumnName { get; }

            public string Constraint { get; }
        }

        /// <summary>
        /// The child table has no time columns of its own and is filtered through its parent on
        /// KeyColumnName.
        /// </summary>
        private class TimeBoundParentChildTableInfo
        {
            public TimeBoundParentChildTableInfo(string parentTableName, string parentLowerTimeBoundColumnName, string parentUpperTimeBoundColumnName, string keyColumnName, string childTableName)
            {
                ParentTableName = parentTableName;
                ParentLowerTimeBoundColumnName = parentLowerTimeBoundColumnName;
                ParentUpperTimeBoundColumnName = parentUpperTimeBoundColumnName;
                ChildTableName = childTableName;
                KeyColumnName = keyColumnName;
            }

            public string ParentTableName { get; }

            public string ParentLowerTimeBoundColumnName { get; }

            public string ParentUpperTimeBoundColumnName { get; }

            public string KeyColumnName { get; }

            public string ChildTableName { get; }
        }

        private class TimeBoundDataSource
        {
            public TimeBoundDataSource(IReadOnlyList<TimeBoundTableInfo> timeBoundTables, IReadOnlyList<TimeBoundParentChildTableInfo> timeBoundParentChildTables, DateTime startTimeUtc, DateTime endTimeUtc)
            {
                TimeBoundTables = timeBoundTables;
                TimeBoundParentChildTables = timeBoundParentChildTables;
                StartTimeUtc = startTimeUtc;
                EndTimeUtc = endTimeUtc;
            }

            public IReadOnlyList<TimeBoundTableInfo> TimeBoundTables { get; }

            public IReadOnlyList<TimeBoundParentChildTableInfo> TimeBoundParentChildTables { get; }

            public DateTime StartTimeUtc { get; }

            public DateTime EndTimeUtc { get; }
        }
    }
}
