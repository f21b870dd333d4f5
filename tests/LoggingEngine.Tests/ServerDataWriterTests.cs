/*
 * Drives the server data writer through checkouts and checkins, denied checkouts, cleanup of a
 * previous session, event times and a detached client, then checks tables and the usage reader.
 * Some calls are queued, so tests call Vlm.Drain or dispose the writer before asserting on their
 * rows. A queued call that fails is written to ErrorEvent and does not throw to the caller.
 */
using System;
using System.Linq;
using TELRAVIK.VLM.LoggingEngine;
using Xunit;

namespace TELRAVIK.VLM.LoggingEngine.Tests
{
    public class ServerDataWriterTests
    {
        [Fact]
        public void CheckoutWithComponentAndCheckinIsReportedAsTheClientsHours()
        {
            var database = Vlm.UseNewDataFolder();
            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                Vlm.CheckoutAndCheckin(serverData, "PKG", Vlm.Alice);
            }

            // A successful checkout carries its component and a checkin time later than its
            // checkout time.
            Assert.Equal(1, Vlm.Count(database, "CheckoutDuration JOIN CheckoutComponent USING (Checkout_GUID) WHERE CheckoutResult = 0 AND ComponentName = 'Component' AND CheckinTime > CheckoutTime"));
            Assert.Equal(0, Vlm.Count(database, "CheckoutCurrent"));
            var activity = LoggingFactory.CreateUsageDataReader().GetLicenseActivity("PKG", true, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1), TimeInterval.Daily, Vlm.None, TimeZoneInfo.Utc);
            Assert.Equal("alice", activity.Select(item => item.ClientName).Distinct().Single());
            // The checkout lasts only moments, so its hours are positive yet below 0.01 hours,
            // which is 36 seconds.
            Assert.InRange(activity.Sum(item => item.HoursUsed), 0.000001, 0.01);
        }

        [Fact]
        public void DeniedCheckoutIsWrittenOnceWithinFiveMinutesAndNeverForErrors39And101()
        {
            var database = Vlm.UseNewDataFolder();
            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                // Worked count: the two -4 denials fall within five minutes, so one denied row is
                // written. -39 and -101 are never written as denials; each logs an error instead,
                // giving 1 denied row and 2 error rows.
                foreach (var errorCode in new[] { -4, -4, -39, -101 })
                {
                    serverData.CheckoutAttempt("PKG", "1.0", Vlm.Alice);
                    serverData.CheckoutFailed("PKG", "alice", "ALICE-PC", errorCode);
                }
                Vlm.Drain(serverData);
            }

            Assert.Equal(1, Vlm.Count(database, "CheckoutDuration WHERE CheckoutResult < 0"));
            Assert.Equal(2, Vlm.Count(database, "ErrorEvent WHERE ErrorDump LIKE '%should not receive flex error%'"));
            // Failed checkouts leave nothing in the current checkouts.
            Assert.Equal(0, Vlm.Count(database, "CheckoutCurrent"));
            var denied = LoggingFactory.CreateUsageDataReader().GetDeniedCheckoutEvents("PKG", true, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1), Vlm.None, TimeZoneInfo.Utc);
            Assert.Equal("alice", denied.Single().ClientName);
        }

        [Fact]
        public void CleanupStaleCheckoutsOfANewSessionChecksInTheLastSessionsCheckouts()
        {
            var database = Vlm.UseNewDataFolder();
            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                // The first writer leaves this checkout open when it is disposed.
                serverData.CheckoutAttempt("PKG", "1.0", Vlm.Alice);
                serverData.CheckoutComponent("Component", "1.0", "PKG", "alice", "ALICE-PC");
                Vlm.Drain(serverData);
            }

            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                // A new writer's cleanup closes the checkout the previous writer left open, and it
                // becomes a successful checkout duration.
                serverData.CleanupStaleCheckouts();
                Vlm.Drain(serverData);
            }

            Assert.Equal(0, Vlm.Count(database, "CheckoutCurrent"));
            Assert.Equal(1, Vlm.Count(database, "CheckoutDuration WHERE CheckinSource = 2 AND CheckoutResult = 0"));
        }

        [Fact]
        public void VendorDaemonConfigAndEventTimesAreReadBack()
        {
            var database = Vlm.UseNewDataFolder();
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.SetVendorDaemonConfigXml("<first/>");
                // The second config replaces the first; the server writer reads back only the
                // later one.
                applicationData.SetVendorDaemonConfigXml("<config/>");
            }

            var eventId = Guid.NewGuid();
            var eventTime = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                Assert.Equal("<config/>", serverData.GetVendorDaemonConfigXml());
                // An event id never set returns null.
                Assert.Null(serverData.GetEventTime(eventId));
                serverData.SetEventTime(eventId, eventTime.AddDays(-1));
                // Setting the same id twice keeps the later time, which is compared by ticks.
                serverData.SetEventTime(eventId, eventTime);
                Assert.Equal(eventTime.Ticks, serverData.GetEventTime(eventId).Value.Ticks);

                // A queued call that fails writes its exception to the error table.
                Vlm.Execute(database, "CREATE TRIGGER RefuseEvent BEFORE INSERT ON Event BEGIN SELECT RAISE(ABORT, 'event refused'); END");
                // The trigger makes this queued insert fail; the failure's message must reach
                // ErrorEvent.
                serverData.SetEventTime(Guid.NewGuid(), eventTime);
                Vlm.Drain(serverData);
            }
            Assert.Equal(1, Vlm.Count(database, "ErrorEvent WHERE ErrorDump LIKE '%event refused%'"));
        }

        [Fact]
        public void CheckinOfADetachedClientsPackageLandsAndTheClientGoesOnUsingItByDisconnection()
        {
            var database = Vlm.UseNewDataFolder();
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                // The user is detached with an expiry seven days ahead.
                applicationData.ClientDetached("alice", true, false, DateTime.UtcNow.AddDays(7), new[] { new Package("PKG", "1.0") }, "HOST", ClientDetachSource.UserInitiated);
            }

            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                Vlm.CheckoutAndCheckin(serverData, "PKG", Vlm.Alice);
            }

            // The checkin is still written as a successful duration for the detached client.
            Assert.Equal(1, Vlm.Count(database, "CheckoutDuration WHERE CheckoutResult = 0 AND CheckinSource = 1"));
            Assert.Equal(0, Vlm.Count(database, "CheckoutCurrent"));
            // After the checkin, the client is still in use, now through the detachment.
            Assert.True(LoggingFactory.CreateUsageDataReader().GetCurrentlyInUse("PKG").Single().IsFromDisconnection);
            var activity = LoggingFactory.CreateUsageDataReader().GetLicenseActivity("PKG", true, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1), TimeInterval.Daily, Vlm.None, TimeZoneInfo.Utc);
            Assert.Equal("alice", activity.Select(item => item.ClientName).Distinct().Single());
        }
    }
}
