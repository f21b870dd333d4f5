/*
 * Checks the usage reader's reports on mixed data: two licenses of different models, a permission,
 * overlapping checkouts of one package and a full checkout of another. The reports cover client
 * activity, checkout counts, concurrent and non-concurrent activity, computer associations,
 * component events and time-zone conversion. The second test writes no data; it checks only how a
 * time range is split into intervals and which ranges are rejected.
 */
using System;
using System.Linq;
using System.Threading;
using TELRAVIK.VLM.LoggingEngine;
using Xunit;

namespace TELRAVIK.VLM.LoggingEngine.Tests
{
    public class UsageDataReaderTests
    {
        [Fact]
        public void ReportsOfClientsLicensesCheckoutsAndComponents()
        {
            Vlm.UseNewDataFolder();
            // The second client's third value is what the computer associations report as
            // ComputerName.
            var bob = new ClientInfo("bob", "BOB-PC", "bob-pc");
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.LicenseAdded("PKG", "Package", "SN-1", true, false, 1);
                applicationData.LicenseAdded("FLOAT", "Floating", "SN-2", true, true, 1);
                applicationData.PermissionAdded("PKG", "1.0", "alice", true, PermissionChangeSource.UI);
            }
            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                // alice's and bob's checkouts of PKG overlap; bob's is still current.
                serverData.CheckoutAttempt("PKG", "1.0", Vlm.Alice);
                serverData.CheckoutComponent("Component", "1.0", "PKG", "alice", "ALICE-PC");
                serverData.CheckoutAttempt("PKG", "1.0", bob);
                serverData.CheckoutComponent("Component", "1.0", "PKG", "bob", "BOB-PC");
                // The sleep makes the checkin come after both checkouts, so the two checkouts
                // overlap.
                Thread.Sleep(20);
                serverData.PackageCheckinEvent("PKG", "alice", "ALICE-PC");
                Vlm.CheckoutAndCheckin(serverData, "FLOAT", Vlm.Alice);
            }

            var usageData = LoggingFactory.CreateUsageDataReader();
            Assert.Equal(new[] { "FLOAT", "PKG" }, usageData.GetClientActivity("alice", true, Vlm.Start, Vlm.End, TimeInterval.Daily, Vlm.None, TimeZoneInfo.Utc)
                .Where(activity => activity.HoursUsed > 0).Select(activity => activity.PackageName).Distinct().OrderBy(name => name));
            // The overlap gives a maximum of 2 checkouts in a day.
            Assert.Equal(2, usageData.GetMaxCheckoutCounts("PKG", Vlm.Start, Vlm.End, TimeInterval.Daily, Vlm.None, TimeZoneInfo.Utc).Max(count => count.Count));
            Assert.Contains(usageData.GetNonConcurrentLicenseActivity(Vlm.Start, Vlm.End, TimeInterval.Monthly, Vlm.None, TimeZoneInfo.Utc), activity => activity.PackageName == "PKG" && activity.ClientName == "alice");
            // Only the FLOAT license has managed concurrent hours; Replace strips its prefix, so
            // the single entry is compared with the client name.
            Assert.Equal("alice", usageData.GetManagedConcurrentLicenseActivity(Vlm.Start, Vlm.End, TimeInterval.Monthly, Vlm.None, TimeZoneInfo.Utc)
                .Where(activity => activity.HoursUsed > 0).Select(activity => activity.PackageName + "/" + activity.ClientName).Single().Replace("FLOAT/", ""));
            Assert.Equal(new[] { "alice-pc", "bob-pc" }, usageData.GetManagedUserAssociationsViaCheckouts(Vlm.Start, Vlm.End, Vlm.None, TimeZoneInfo.Utc)
                .Where(association => association.PackageName == "PKG").Select(association => association.ComputerName).OrderBy(name => name));
            // Null start and end read component events without a time bound; the test expects two
            // events for each package.
            var componentEvents = usageData.GetComponentCheckInAndOutEvents(null, null, Vlm.None, TimeZoneInfo.Utc).ToList();
            Assert.Equal(new[] { "FLOAT", "FLOAT", "PKG", "PKG" }, componentEvents.Select(item => item.PackageName).OrderBy(name => name));
            Assert.Equal(2, componentEvents.Count(item => item.IsCheckout && item.ComponentName == "Component" && item.Username == "alice"));
            var bobsCheckoutUtc = usageData.GetCurrentlyInUse("PKG", TimeZoneInfo.Utc).Single().Time;
            var utcPlusNine = TimeZoneInfo.CreateCustomTimeZone("UTC+9", TimeSpan.FromHours(9), "UTC+9", "UTC+9");
            // A custom zone at +9 hours must shift the reported checkout time by exactly nine
            // hours from UTC.
            Assert.Equal(bobsCheckoutUtc.AddHours(9), usageData.GetCurrentlyInUse("PKG", utcPlusNine).Single().Time);
        }

        [Fact]
        public void HoursSplitAtMidnightAndAtTheFirstOfTheMonth()
        {
            var usageData = LoggingFactory.CreateUsageDataReader();
            // Worked case: 18:00 on the last day of a month to 06:00 the next morning. Daily gives
            // two 6-hour intervals, and monthly also gives two, because the range crosses the
            // first of the month.
            var start = new DateTime(2026, 1, 31, 18, 0, 0);
            var end = new DateTime(2026, 2, 1, 6, 0, 0);

            var daily = usageData.GetHoursPerInterval(start, end, TimeInterval.Daily, TimeZoneInfo.Utc).ToList();
            Assert.Equal(new[] { start.Date, end.Date }, daily.Select(interval => interval.IntervalStartDate));
            Assert.Equal(new[] { 6.0, 6.0 }, daily.Select(interval => Math.Round(interval.Hours, 6)));
            var monthly = usageData.GetHoursPerInterval(start, end, TimeInterval.Monthly, TimeZoneInfo.Utc).ToList();
            Assert.Equal(new[] { new DateTime(2026, 1, 1), new DateTime(2026, 2, 1) }, monthly.Select(interval => interval.IntervalStartDate));
            Assert.Equal(new[] { 6.0, 6.0 }, monthly.Select(interval => Math.Round(interval.Hours, 6)));

            // A reversed range throws ArgumentException, and GetLicenseActivity also rejects a
            // range whose start equals its end.
            Assert.Throws<ArgumentException>(() => usageData.GetHoursPerInterval(end, start, TimeInterval.Daily, TimeZoneInfo.Utc));
            Assert.Throws<ArgumentException>(() => usageData.GetLicenseActivity("PKG", true, start, start, TimeInterval.Daily, Vlm.None, TimeZoneInfo.Utc));
        }
    }
}
