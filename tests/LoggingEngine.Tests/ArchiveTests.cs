/*
 * Covers archiving and upgrading, which both span more than one database file. In the first test,
 * old rows are moved out of the primary database into a linked archive, and the usage reader still
 * reports them. In the second, an upgrade writes the current version into the primary and into
 * each linked archive. Size thresholds are set through registry values, and ages are set by direct
 * SQL on tick columns.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using TELRAVIK.VLM.LoggingEngine;
using Xunit;

namespace TELRAVIK.VLM.LoggingEngine.Tests
{
    public class ArchiveTests
    {
        [Fact]
        public void DataOlderThanAChunkMovesIntoALinkedArchiveAndIsStillReported()
        {
            var database = Vlm.UseNewDataFolder();
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.LicenseAdded("PKG", "Package", "SN-1", true, false, 1);
            }
            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                Vlm.CheckoutAndCheckin(serverData, "PKG", Vlm.Alice);
            }

            // Make the checkout 75 days old, the database 90 days old, and pad it with old error events beyond the thresholds.
            var sizeWithoutOldData = new FileInfo(database).Length;
            // One day in ticks; the time columns hold DateTime ticks, so they are moved back by
            // plain arithmetic.
            var days = TimeSpan.FromDays(1).Ticks;
            // The 2000 padding rows are 80 days old, each holding 100 random bytes as hex, so the
            // file grows past the thresholds set below.
            Vlm.Execute(database, string.Format(
                @"UPDATE CheckoutDuration SET CheckoutTime = CheckoutTime - {0} * 75, CheckinTime = CheckinTime - {0} * 75;
                  UPDATE DatabaseInfo SET OldestEndDateInDatabase = OldestEndDateInDatabase - {0} * 90;
                  WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 2000)
                  INSERT INTO ErrorEvent SELECT lower(hex(randomblob(16))), {1}, hex(randomblob(100)), i FROM n;",
                days, DateTime.UtcNow.Ticks - days * 80));
            // Both thresholds sit 200000 bytes above the size without old data. The padded file is
            // larger than that, and archiving must bring it back below, as the final size check
            // shows.
            Registry.SetValue(Vlm.Key, "MaxThresholdInBytes", sizeWithoutOldData + 200000, RegistryValueKind.QWord);
            Registry.SetValue(Vlm.Key, "MinThresholdInBytes", sizeWithoutOldData + 200000, RegistryValueKind.QWord);

            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                // ArchiveDataIfNeeded moves the data; the earlier writers did not archive.
                serverData.ArchiveDataIfNeeded();
            }

            string archive;
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                archive = applicationData.GetAllLinkedDatabasesFilePaths().Single();
            }
            // The old checkout and every padding error have left the primary. The archive holds
            // them, with the checkout's component, and also receives the license info.
            Assert.Equal(0, Vlm.Count(database, "CheckoutDuration"));
            Assert.Equal(0, Vlm.Count(database, "ErrorEvent"));
            Assert.Equal(1, Vlm.Count(archive, "CheckoutDuration JOIN CheckoutComponent USING (Checkout_GUID)"));
            Assert.Equal(2000, Vlm.Count(archive, "ErrorEvent"));
            Assert.Equal(1, Vlm.Count(archive, "LicenseInfo"));
            Assert.True(new FileInfo(database).Length < sizeWithoutOldData + 200000);

            // An 80-day activity range still finds the 75-day-old checkout, so the reader also
            // reads the linked archive.
            var activity = LoggingFactory.CreateUsageDataReader().GetLicenseActivity("PKG", true, DateTime.UtcNow.AddDays(-80), DateTime.UtcNow, TimeInterval.Monthly, Vlm.None, TimeZoneInfo.Utc);
            Assert.Equal("alice", activity.Where(item => item.HoursUsed > 0).Select(item => item.ClientName).Single());
        }

        [Fact]
        public void UpgradeSetsTheCurrentVersionInThePrimaryAndItsArchives()
        {
            var database = Vlm.UseNewDataFolder();
            using (LoggingFactory.CreateApplicationDataWriter())
            {
            }
            var archiveName = "nivlm-" + Guid.NewGuid().ToString("N") + ".db";
            var archive = Path.Combine(Path.GetDirectoryName(database), archiveName);
            // The version is set to 0.9 before copying, so the archive also starts at 0.9.
            Vlm.Execute(database, "UPDATE DatabaseInfo SET VlmVersion = '0.9'");
            File.Copy(database, archive);
            Vlm.Execute(database, "INSERT INTO LinkedDatabase VALUES ('" + Guid.NewGuid() + "', 0, '" + archiveName + "')");

            // Upgrading from 0.9 must write the assembly version into the primary and into the
            // linked archive.
            using (LoggingFactory.UpgradeApplicationDataWriterFrom(new Version(0, 9)))
            {
            }

            var currentVersion = typeof(LoggingFactory).Assembly.GetName().Version.ToString();
            Assert.Equal(currentVersion, Vlm.Scalar(database, "SELECT VlmVersion FROM DatabaseInfo"));
            Assert.Equal(currentVersion, Vlm.Scalar(archive, "SELECT VlmVersion FROM DatabaseInfo"));
        }
    }
}
