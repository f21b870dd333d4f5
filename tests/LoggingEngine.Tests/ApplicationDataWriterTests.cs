/*
 * Checks the application data writer by the rows it leaves in a new database and by what the usage
 * reader and agreement log generator report from them. The tests cover config and identity
 * properties, transactions, licenses and the contract, permissions and overdraft seats, detaching,
 * backup and overdraft settings, and importing and wiping data. Assertions go through the
 * library's readers and also straight to tables with the Vlm helpers, so both the public results
 * and the stored rows are checked. Most tests dispose the writer before reading, so the readers
 * see every write already done.
 */
using System;
using System.IO;
using System.Linq;
using TELRAVIK.VLM.LoggingEngine;
using Xunit;

namespace TELRAVIK.VLM.LoggingEngine.Tests
{
    public class ApplicationDataWriterTests
    {
        [Fact]
        public void ConfigDatabaseIdentityAndATransactionsCallsLandOnCommit()
        {
            // The path returned here is the primary database; the writer's DatabaseFilePath must
            // equal it.
            var database = Vlm.UseNewDataFolder();
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.SetConfigXml("<main/>");
                Assert.Equal("<main/>", applicationData.CurrentConfigXml);
                Assert.Equal(database, applicationData.DatabaseFilePath);
                // DatabaseId is the stored DatabaseInfo GUID in "N" format, 32 hex digits without
                // hyphens. Parsing the stored text and reformatting it compares the value, not the
                // spelling.
                Assert.Equal(Guid.Parse((string)Vlm.Scalar(database, "SELECT DatabaseInfo_GUID FROM DatabaseInfo")).ToString("N"), applicationData.DatabaseId);

                // Both calls below take the transaction, and their effects are read only after
                // Commit.
                using (var transaction = applicationData.BeginTransaction())
                {
                    applicationData.PermissionAdded("PKG", "1.0", "alice", true, PermissionChangeSource.UI, transaction);
                    applicationData.SetConfigXml("<changed/>", transaction);
                    transaction.Commit();
                }

                // After the commit, CurrentConfigXml returns the value set inside the transaction,
                // and the permission row exists.
                Assert.Equal("<changed/>", applicationData.CurrentConfigXml);
                Assert.Equal(1, Vlm.Count(database, "PermissionCurrent WHERE ClientName = 'alice'"));
            }
        }

        [Fact]
        public void LicenseFileLicensesAndContractAreReflectedInTheReports()
        {
            var database = Vlm.UseNewDataFolder();
            // This expiration is passed to NewLicenseFileInstalled and must come back unchanged as
            // the contract EndTime.
            var expiration = new DateTime(2027, 6, 30, 0, 0, 0, DateTimeKind.Utc);
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.NewLicenseFileInstalled("LICENSE FILE", "CONTRACT-7", expiration);
                applicationData.LicenseAdded("PKG", "Package", "SN-1", true, false, 3);
                // Adding the same package again changes its display name and serial number. The
                // reader returns the later values, and the maximum agreement seats is 5, the later
                // count.
                applicationData.LicenseAdded("PKG", "Package Renamed", "SN-2", true, false, 5);
                applicationData.LicenseAdded("GONE", "Gone", "SN-3", false, true, 2);
                // A removed license is still known to the reader: the booleans false then true are
                // reported as ComputerBasedConcurrent.
                applicationData.LicenseRemoved("GONE");
                Assert.Equal("LICENSE FILE", applicationData.CurrentLicenseFileContents);
            }

            var usageData = LoggingFactory.CreateUsageDataReader();
            var license = usageData.GetLicenseInfo("PKG");
            Assert.Equal(new object[] { "Package Renamed", LicenseModel.UserBased, "SN-2" }, new object[] { license.DisplayName, license.LicenseModel, license.SerialNumber });
            Assert.Equal(LicenseModel.ComputerBasedConcurrent, usageData.GetLicenseInfo("GONE").LicenseModel);
            // A package that was never added is reported as UnmanagedConcurrent; the call does not
            // fail.
            Assert.Equal(LicenseModel.UnmanagedConcurrent, usageData.GetLicenseInfo("UNKNOWN").LicenseModel);
            Assert.Equal(5, usageData.GetMaxAgreementSeats("PKG", Vlm.Start, Vlm.End, TimeInterval.Monthly, Vlm.None, TimeZoneInfo.Utc).Max(count => count.Count));

            var contract = LoggingFactory.CreateAgreementLogGenerator().GetCurrentContractInfo();
            Assert.Equal("CONTRACT-7", contract.ServiceId);
            Assert.Equal(expiration, contract.EndTime);
            // The contract start is the moment the license file was installed, so it lies within
            // the last minute.
            Assert.InRange(contract.StartTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

            // A primary database without the license file event copies it from the archive that has it, though a later archive lacks the table.
            var archiveWithoutTable = Path.Combine(Path.GetDirectoryName(database), "nivlm-b.db");
            // Both archives are full copies of the primary, taken while it still holds the license
            // file event.
            File.Copy(database, Path.Combine(Path.GetDirectoryName(database), "nivlm-a.db"));
            File.Copy(database, archiveWithoutTable);
            Vlm.Execute(archiveWithoutTable, "DROP TABLE InstallNewLicenseFileEvent");
            // Each linked row names its archive by file name only; the library finds the file in
            // the primary database's folder.
            Vlm.Execute(database, "DELETE FROM InstallNewLicenseFileEvent; INSERT INTO LinkedDatabase VALUES ('" + Guid.NewGuid() + "', 0, 'nivlm-a.db'), ('" + Guid.NewGuid() + "', 0, 'nivlm-b.db')");
            // The start time matches the one read earlier. The primary no longer has the event, so
            // the value can only have come from the first archive.
            Assert.Equal(contract.StartTime, LoggingFactory.CreateAgreementLogGenerator().GetCurrentContractInfo().StartTime);
        }

        [Fact]
        public void PermissionsAddedAndRemovedAreSeenInSeatAssignmentsAndActivity()
        {
            Vlm.UseNewDataFolder();
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.PermissionAdded("PKG", "1.0", "alice", true, PermissionChangeSource.UI);
                applicationData.PermissionAdded("PKG", "1.0", "bob", true, PermissionChangeSource.API);
                // The second client's permission is added and then removed within the same run.
                applicationData.PermissionRemoved("PKG", "1.0", "bob", true, PermissionChangeSource.UI);
            }

            var usageData = LoggingFactory.CreateUsageDataReader();
            // The maximum of 2 seat assignments counts the time when both permissions were held,
            // before the removal.
            Assert.Equal(2, usageData.GetMaxSeatAssignments("PKG", Vlm.Start, Vlm.End, TimeInterval.Monthly, Vlm.None, TimeZoneInfo.Utc).Max(count => count.Count));
            var clients = usageData.GetLicenseActivity("PKG", true, Vlm.Start, Vlm.End, TimeInterval.Daily, Vlm.None, TimeZoneInfo.Utc).Select(activity => activity.ClientName);
            // Both clients appear in the daily activity, including the one whose permission was
            // removed.
            Assert.Equal(new[] { "alice", "bob" }, clients.Distinct().OrderBy(name => name));
        }

        [Fact]
        public void ASecondPermissionIsRefusedAndItsErrorWrittenOncePerDay()
        {
            var database = Vlm.UseNewDataFolder();
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                // Three identical PermissionAdded calls: the first succeeds, and the two refusals
                // that follow leave a single error row.
                for (int attempt = 0; attempt < 3; ++attempt)
                {
                    applicationData.PermissionAdded("PKG", "1.0", "alice", true, PermissionChangeSource.UI);
                }
            }

            // Only one current permission exists, and the duplicate error is written once, not
            // once for each refusal.
            Assert.Equal(1, Vlm.Count(database, "PermissionCurrent"));
            Assert.Equal(1, Vlm.Count(database, "ErrorEvent WHERE ErrorDump LIKE '%A permission already exists%'"));
        }

        [Fact]
        public void PositiveSeatDifferentialMarksTheNewestPermissionsAsOverdraftSeats()
        {
            Vlm.UseNewDataFolder();
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.PermissionAdded("PKG", "1.0", "alice", true, PermissionChangeSource.UI);
                // The sleep keeps the two permission times apart, so one of them is clearly the
                // newest.
                System.Threading.Thread.Sleep(20);
                applicationData.PermissionAdded("PKG", "1.0", "bob", true, PermissionChangeSource.UI);
                // Worked number: a seat differential of 1 marks the single newest permission, the
                // second one added, as an overdraft seat; the earlier permission stays a regular
                // seat.
                applicationData.UpdateLicenseAssignmentCounts("PKG", "1.0", 1);
            }

            var overdraft = LoggingFactory.CreateUsageDataReader().GetOverdraftEvents("PKG", Vlm.Start, Vlm.End, Vlm.None, TimeZoneInfo.Utc);
            Assert.Equal("bob", overdraft.Single().ClientName);
        }

        [Fact]
        public void DetachedClientIsInUseUntilItAttachesAgain()
        {
            var database = Vlm.UseNewDataFolder();
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                // The client is a computer, not a user, so the in-use entry has an empty Username,
                // the computer name, and IsFromDisconnection set.
                applicationData.ClientDetached("ALICE-PC", false, false, null, new[] { new Package("PKG", "1.0") }, "HOST", ClientDetachSource.ProgramInitiated);
                var inUse = applicationData.GetCurrentlyInUse("PKG").Single();
                Assert.Equal(new object[] { "", "ALICE-PC", true }, new object[] { inUse.Username, inUse.ComputerName, inUse.IsFromDisconnection });

                // Attaching ends the detachment, so the package is no longer reported in use.
                applicationData.ClientAttached("ALICE-PC", false, false);
                Assert.Empty(applicationData.GetCurrentlyInUse("PKG"));
            }

            // Detaching and attaching again leave one closed checkout row for the computer and one
            // closed detached-package row.
            Assert.Equal(1, Vlm.Count(database, "CheckoutDuration WHERE ComputerName = 'ALICE-PC' AND CheckoutResult = 2"));
            Assert.Equal(1, Vlm.Count(database, "DetachedPackageDuration WHERE EndSource = 0"));
        }

        [Fact]
        public void BackupRestoreAndOverdraftSettingsWriteTheirRows()
        {
            var database = Vlm.UseNewDataFolder();
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.SetLastBackupTimeAsNow();
                // Calling it twice still leaves one row in Event.
                applicationData.SetLastBackupTimeAsNow();
                applicationData.RestoredFromBackup();
                applicationData.GlobalOverdraftSettingsChanged(true, 10, false);
                // Turning overdraft off stores NULL for both the percentage and pay-as-you-go,
                // though 10 and true were passed. Turning it on stores 10 and 0.
                applicationData.GlobalOverdraftSettingsChanged(false, 10, true);
            }

            Assert.Equal(1, Vlm.Count(database, "Event"));
            Assert.Equal(1, Vlm.Count(database, "RestoredFromBackupEvent"));
            Assert.Equal(1, Vlm.Count(database, "GlobalOverdraftChangedEvent WHERE GlobalOverdraftPercentage = 10 AND IsPayAsYouGo = 0"));
            Assert.Equal(1, Vlm.Count(database, "GlobalOverdraftChangedEvent WHERE GlobalOverdraftPercentage IS NULL AND IsPayAsYouGo IS NULL"));
        }

        [Fact]
        public void ImportLinkedDatabasesAndDeleteAllData()
        {
            // The first folder is the import source: a permission added and removed, a checkout
            // left open, and a linked archive file.
            var otherDatabase = Vlm.UseNewDataFolder();
            using (var otherData = LoggingFactory.CreateApplicationDataWriter())
            {
                otherData.PermissionAdded("PKG", "1.0", "alice", true, PermissionChangeSource.UI);
                otherData.PermissionRemoved("PKG", "1.0", "alice", true, PermissionChangeSource.UI);
            }
            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                serverData.CheckoutAttempt("PKG", "1.0", Vlm.Alice);
                serverData.CheckoutComponent("Component", "1.0", "PKG", "alice", "ALICE-PC");
                Vlm.Drain(serverData);
            }
            var archiveName = "nivlm-" + Guid.NewGuid().ToString("N") + ".db";
            // The archive only has to exist as a file to be carried over; its text content is
            // never read.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(otherDatabase), archiveName), "archive");
            Vlm.Execute(otherDatabase, "INSERT INTO LinkedDatabase VALUES ('" + Guid.NewGuid() + "', 0, '" + archiveName + "')");

            // A second new folder becomes the import target, and the first database stays in place
            // to be read.
            var database = Vlm.UseNewDataFolder();
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.NewLicenseFileInstalled("LICENSE FILE", "CONTRACT-7", null);
                // ImportAllData returns true. The source's permission arrives as a closed
                // duration, and its open checkout arrives as a checkout duration row.
                Assert.True(applicationData.ImportAllData(otherDatabase));

                Assert.Equal(1, Vlm.Count(database, "PermissionDuration WHERE ClientName = 'alice'"));
                Assert.Equal(1, Vlm.Count(database, "CheckoutDuration WHERE CheckinSource = 3"));
                var linkedDatabase = applicationData.GetAllLinkedDatabasesFilePaths().Single();
                // The linked archive is copied next to the target database, and its path resolves
                // in the target's folder.
                Assert.Equal(Path.Combine(Path.GetDirectoryName(database), archiveName), linkedDatabase);
                Assert.True(File.Exists(linkedDatabase));

                var databaseId = applicationData.DatabaseId;
                // DeleteAllData empties the data, gives the database a new id and drops every link
                // to archives.
                applicationData.DeleteAllData();
                Assert.Empty(applicationData.GetCurrentlyInUse("PKG"));
                Assert.Equal(0, Vlm.Count(database, "PermissionDuration"));
                Assert.NotEqual(databaseId, applicationData.DatabaseId);
                Assert.Empty(applicationData.GetAllLinkedDatabasesFilePaths());
                applicationData.PermissionAdded("PKG", "1.0", "bob", true, PermissionChangeSource.UI);
                // The wiped database still takes writes: a differential of 1 with a single
                // permission marks that permission as an overdraft seat.
                applicationData.UpdateLicenseAssignmentCounts("PKG", "1.0", 1);
            }
            Assert.Equal(1, Vlm.Count(database, "PermissionCurrent WHERE ClientName = 'bob' AND IsOverdraftSeat = 1"));
        }
    }
}
