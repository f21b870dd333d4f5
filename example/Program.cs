/*
 * Exercises the logging engine end to end against the folder given as the first argument. It
 * stores that folder as the CommonAppDataPath registry value, records license and permission data
 * through one writer, and logs a checkout and checkin through another. It then prints today's
 * daily usage, writes an agreement log in XML, converts it into an agreement database and prints
 * what a reader gets back. Each writer is disposed at the end of its using block before the next
 * stage starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using TELRAVIK.VLM.LoggingEngine;

namespace TELRAVIK.VLM.LoggingEngine.Example
{
    /// <summary>
    /// Plays the license server that calls the logging engine: records a license and a permission, logs a checkout,
    /// reports the usage, then writes an agreement log, converts it to an agreement database and reads it back.
    /// Usage: Example.exe DATA_FOLDER
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Resolving to a full path keeps the registry value and the agreement file paths
            // absolute even when a relative folder is passed.
            var dataFolder = Path.GetFullPath(args[0]);
            // SetValue creates the key if it is missing; writing under HKEY_LOCAL_MACHINE needs
            // administrator rights.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\National Instruments\Volume License Manager", "CommonAppDataPath", dataFolder);

            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.NewLicenseFileInstalled("INCREMENT LV_PRO_PKG ni 24.0 uncounted", "CONTRACT-1", DateTime.UtcNow.AddYears(1));
                applicationData.LicenseAdded("LV_PRO_PKG", "LabVIEW Professional", "M12345678", true, false, 5);
                applicationData.PermissionAdded("LV_PRO_PKG", "24.0", "alice", true, PermissionChangeSource.UI);
            }

            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                serverData.CheckoutAttempt("LV_PRO_PKG", "24.0", new ClientInfo("alice", "ALICE-PC", "alice-pc"));
                serverData.CheckoutComponent("LabVIEW", "24.0", "LV_PRO_PKG", "alice", "ALICE-PC");
                // The one-second pause separates the checkout from the checkin; one second is
                // 1/3600, about 0.000278 hours, which is why the report prints hours with six
                // decimals.
                Thread.Sleep(1000);
                serverData.PackageCheckinEvent("LV_PRO_PKG", "alice", "ALICE-PC");
                serverData.GetEventTime(Guid.NewGuid()); // returns once the calls queued before it are done
            }

            // DateTime.Today is local midnight, so the usage report covers the current local day;
            // the agreement log gets the same bounds converted to UTC, so at UTC+2 local midnight
            // becomes 22:00 UTC of the previous day.
            var start = DateTime.Today;
            var end = start.AddDays(1);
            Console.WriteLine("Usage report:");
            foreach (var activity in LoggingFactory.CreateUsageDataReader().GetLicenseActivity("LV_PRO_PKG", true, start, end, TimeInterval.Daily, CancellationToken.None))
            {
                Console.WriteLine("  {0:yyyy-MM-dd} {1} {2}: {3:F6} hours", activity.Time, activity.PackageName, activity.ClientName, activity.HoursUsed);
            }

            var logPath = Path.Combine(dataFolder, "agreement.xml");
            var agreementDatabasePath = Path.Combine(dataFolder, "agreement.db");
            var generator = LoggingFactory.CreateAgreementLogGenerator();
            // The client's custom field value uses id 1, the same id as the Department custom
            // field passed to the generator below.
            var clients = new[] { new Client("alice", true, null, new[] { new CustomFieldValue(1, "Research") }) };
            Console.WriteLine("Full agreement log: {0}", generator.GenerateFullAgreementLog(logPath, start.ToUniversalTime(), end.ToUniversalTime(),
                new AdminInfo("Ada Admin", "ada@example.com", "555-0100", "http://example.com"),
                new[] { new CustomFieldInfo(1, "Department", SpecialCustomField.Department) }, clients, CancellationToken.None));
            // Runs after generation because it converts the XML file just written at logPath.
            Console.WriteLine("Agreement database: {0}", generator.ConvertXmlLogToDatabase(logPath, agreementDatabasePath, CancellationToken.None));

            var agreementData = LoggingFactory.CreateAgreementDataReader(agreementDatabasePath);
            Console.WriteLine("Read back from the agreement database:");
            Console.WriteLine("  Admin: {0} <{1}>", agreementData.AdminInfo.Name, agreementData.AdminInfo.Email);
            foreach (var license in agreementData.GetLicenses())
                Console.WriteLine("  License: {0} ({1}, {2}, {3})", license.PackageName, license.DisplayName, license.LicenseModel, license.SerialNumber);
            foreach (var client in agreementData.GetClients())
                Console.WriteLine("  Client: {0} ({1})", client.Name, string.Join(", ", client.CustomFieldValues.Select(value => value.Value)));
            foreach (var permission in agreementData.GetCurrentPermissions())
                Console.WriteLine("  Permission: {0} for {1}", permission.PackageName, permission.ClientName);
            foreach (var activity in agreementData.GetComponentActivity(start, end, null))
                Console.WriteLine("  Component activity: {0} by {1}: {2:F6} hours", activity.PackageName, activity.ClientName, activity.HoursUsed);
        }
    }
}
