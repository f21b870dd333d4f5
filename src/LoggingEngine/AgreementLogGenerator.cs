/*
 * Resolves the current contract from the primary SQLite database and hands its ServiceId and
 * EndTime to AgreementLog to build full or partial agreement logs, or converts an XML log to a
 * database. The constructor checks the caller and the database file first, so every later method
 * can query that database. Contract lookup is a fallback chain. First comes a query joined with
 * the license install event. Next, the event table is copied from the archives and that query is
 * retried. Last, a query without the event runs with DateTime.MinValue as the start time.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading;

using TELRAVIK.VLM.DatabaseCommon;
using System.Collections.Generic;
using System.IO;

namespace TELRAVIK.VLM.LoggingEngine
{
    internal class AgreementLogGenerator : IAgreementLogGenerator
    {
        // c'tor (creates new kit agreement log generator)
        public AgreementLogGenerator()
        {
            // This runs before the database check, so a caller failing it gets that exception even
            // when the database file is missing.
            CallerVerification.ThrowIfCallingAssemblyIsNotLicensing();

            // Without the primary database no instance is created, which lets the contract queries
            // open connections without further checks.
            if (!SQLiteUtils.IsPrimaryDatabaseExists)
            {
                throw new FileNotFoundException();
            }
        }

        public ContractInfo GetCurrentContractInfo()
        {
            // Each step returns null when its query finds no row, which moves on to the next step.
            // The second step changes the database by copying a table before it retries the first
            // query. The third step gives up the real start time but still returns the contract id
            // and expiration.
            return GetCurrentContractFromPrimaryDatabase() ?? CopyMissingTablesAndGetContractInfo() ?? GetCurrentContractWithDefaultStartTime();
        }

        public GenerateAgreementLogResult GenerateFullAgreementLog(string filePath, DateTime startTimeUtc, DateTime endTimeUtc, AdminInfo adminInfo, IEnumerable<CustomFieldInfo> customFieldInfos, IEnumerable<Client> clients, CancellationToken cancelToken)
        {
            // The contract is resolved again on every call, so the archive copy in the fallback
            // chain can happen during log generation.
            var contractInfo = GetCurrentContractInfo();

            return AgreementLog.GenerateFull(filePath, contractInfo.ServiceId, contractInfo.EndTime, startTimeUtc, endTimeUtc, adminInfo, customFieldInfos, clients, cancelToken);
        }

        public GenerateAgreementLogResult GeneratePartialAgreementLog(string filePath, AdminInfo adminInfo, IEnumerable<CustomFieldInfo> customFieldInfos, IEnumerable<Client> clients, CancellationToken cancelToken)
        {
            var contractInfo = GetCurrentContractInfo();

            return AgreementLog.GeneratePartial(filePath, contractInfo.ServiceId, contractInfo.EndTime, adminInfo, customFieldInfos, clients, cancelToken);
        }

        public GenerateAgreementLogResult ConvertXmlLogToDatabase(string agreementXmlLogPath, string agreementDatabasePath, CancellationToken cancelToken)
        {
            VlaLogMetadata metadata;
            // The metadata produced by the conversion is not returned to the caller.
            return AgreementLog.ConvertXmlLogToDatabase(agreementXmlLogPath, agreementDatabasePath, cancelToken, out metadata);
        }

        private ContractInfo GetCurrentContractFromPrimaryDatabase()
        {
            // get contract id, time stamp of contract application event, and contract expiration date from the primary database
            var contractInfo =
                GetCurrentContractFromPrimaryDatabase(
                    @"SELECT ContractPeriod.ContractId, InstallNewLicenseFileEvent.EventTime, ContractPeriod.ContractExpiration
                                    FROM KnownValue
                                        INNER JOIN ContractPeriod ON ContractPeriod.ContractPeriod_GUID = KnownValue.Value
                                        INNER JOIN InstallNewLicenseFileEvent ON InstallNewLicenseFileEvent.InstallNewLicenseFileEvent_GUID = ContractPeriod.InstallNewLicenseFileEvent_GUID
                                    WHERE KnownValue.KnownValue_GUID = @CurrentContractKnownValue",
                    item =>
                    {
                        var contractId = item.GetString(0);
                        // The time columns hold tick counts, which Convert.ToInt64 turns into a
                        // DateTime; for example a stored value of 0 becomes DateTime.MinValue.
                        var applicationEventTime = new DateTime(Convert.ToInt64(item[1]));
                        // A NULL expiration column gives a null DateTime? rather than a date.
                        var expirationDate = !item.IsDBNull(2) ? new DateTime(Convert.ToInt64(item[2])) : default(DateTime?);
                        return new ContractInfo(contractId, applicationEventTime, expirationDate);
                    });

            // LogAssert only records the failure; null is still returned so the caller's ?? chain
            // can try the next step.
            Logger.LogAssert(contractInfo != null, "Could not get current contract information from the primary database.");

            return contractInfo;
        }

        // get contract id and contract expiration date from the primary database, using the minimum date as start time
        private ContractInfo GetCurrentContractWithDefaultStartTime()
        {
            var contractInfo =
                GetCurrentContractFromPrimaryDatabase(
                    @"SELECT ContractPeriod.ContractId, ContractPeriod.ContractExpiration
                                    FROM KnownValue
                                        INNER JOIN ContractPeriod ON ContractPeriod.ContractPeriod_GUID = KnownValue.Value
                                    WHERE KnownValue.KnownValue_GUID = @CurrentContractKnownValue",
                    item =>
                    {
                        var contractId = item.GetString(0);
                        // This query has no join to the install event, so no event time exists to
                        // use as the start.
                        var startTime = DateTime.MinValue;
                        var expirationDate = !item.IsDBNull(1) ? new DateTime(Convert.ToInt64(item[1])) : default(DateTime?);
                        return new ContractInfo(contractId, startTime, expirationDate);
                    });

            Logger.LogAssert(contractInfo != null, "Could not get current contract information from the primary database with default start time.");

            return contractInfo;
        }

        // get current contract information (contract Id, contract expiration date, and contract start time) from the primary database
        private ContractInfo GetCurrentContractFromPrimaryDatabase(string commandText, Func<IDataRecord, ContractInfo> selectFunction)
        {
            using (var conn = SQLiteUtils.GetNewConnection(null))
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = commandText;
                // The KnownValue row found by this key holds the GUID of the current
                // ContractPeriod in its Value column, and both queries join on it.
                cmd.Parameters.Add("@CurrentContractKnownValue", System.Data.DbType.String).Value = KnownValues.CurrentContractPeriod;

                // SingleOrDefault gives null when no row matches, which drives the fallback chain,
                // and throws InvalidOperationException if more than one row matches.
                return cmd.ExecuteReaderAsEnumerator(selectFunction).SingleOrDefault();
            }
        }

        // CopyMissingTablesAndGetContractInfo should be called if retrieving contract information from the primary database fails
        private ContractInfo CopyMissingTablesAndGetContractInfo()
        {
            const string installNewLicenseFileEventTableName = "InstallNewLicenseFileEvent";

            // Copy the necessary tables from the archives if the primary database is associated with an older version
            // of the software.
            if (LongTermDataTransfer.CopyTableFromArchives(installNewLicenseFileEventTableName) == false)
            {
                Logger.LogError("Failed to copy '{0}' table from archives", installNewLicenseFileEventTableName);
                // Returning null here skips the retry and lets GetCurrentContractInfo fall through
                // to the default-start-time query.
                return null;
            }

            // This is the same joined query as the first step, now run against the copied table.
            var contractInfo = GetCurrentContractFromPrimaryDatabase();
            Logger.LogAssert(contractInfo != null, "Could not get current contract information after copying missing tables from archive database to primary database");

            return contractInfo;
        }
    }
}
