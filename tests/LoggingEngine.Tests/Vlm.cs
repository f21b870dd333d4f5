/*
 * Test fixtures for the logging engine tests. Each test points the registry setting at a fresh
 * temporary folder, drives an IServerDataWriter, waits for it with Drain, and then reads or alters
 * the SQLite files directly with Count, Scalar and Execute. The assembly attribute runs tests one
 * at a time, since they all share one registry value.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using TELRAVIK.VLM.LoggingEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELRAVIK.VLM.LoggingEngine.Tests
{
    /// <summary>Test helpers: a data folder of its own for each test, and reads of what the databases hold.</summary>
    internal static class Vlm
    {
        /// <summary>
        /// Registry.SetValue creates this key if it is missing; writing under HKEY_LOCAL_MACHINE
        /// needs rights to that hive.
        /// </summary>
        public const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\National Instruments\Volume License Manager";
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "vlm-tests");
        public static readonly ClientInfo Alice = new ClientInfo("alice", "ALICE-PC", "alice-pc");
        public static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Start and End are fixed once, a day either side of type initialization, so any event
        /// logged during the run falls between them.
        /// </summary>
        public static readonly DateTime Start = DateTime.UtcNow.AddDays(-1);
        public static readonly DateTime End = DateTime.UtcNow.AddDays(1);

        /// <summary>Points the CommonAppDataPath setting at a new, empty folder and returns the primary database's path in it.</summary>
        public static string UseNewDataFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a distinct
            // folder under Root and tests never share a database.
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Registry.SetValue(Key, "CommonAppDataPath", folder);
            return Path.Combine(folder, "nivlm.db");
        }

        /// <summary>Returns once the server writer has done every call queued before this one.</summary>
        public static void Drain(IServerDataWriter serverData)
        {
            serverData.GetEventTime(Guid.NewGuid());
        }

        /// <summary>
        /// fromAndWhere is appended after FROM, e.g. "T WHERE x = 1" runs "SELECT COUNT(*) FROM T
        /// WHERE x = 1"; Convert.ToInt64 unboxes the scalar result.
        /// </summary>
        public static long Count(string databasePath, string fromAndWhere)
        {
            return Convert.ToInt64(Scalar(databasePath, "SELECT COUNT(*) FROM " + fromAndWhere));
        }

        public static object Scalar(string databasePath, string sql)
        {
            // A new connection per call is disposed on return, so every read sees only what the
            // writer has already committed.
            using (var connection = new SQLiteConnection("Data Source=" + databasePath))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                // ExecuteScalar returns the first column of the first row, or null when there are
                // no rows.
                return command.ExecuteScalar();
            }
        }

        public static void Execute(string databasePath, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + databasePath))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public static void CheckoutAndCheckin(IServerDataWriter serverData, string packageName, ClientInfo client)
        {
            serverData.CheckoutAttempt(packageName, "1.0", client);
            serverData.CheckoutComponent("Component", "1.0", packageName, client.Username, client.FlexComputerName);
            // Leaves at least 20 ms between the checkout calls and the checkin.
            Thread.Sleep(20);
            serverData.PackageCheckinEvent(packageName, client.Username, client.FlexComputerName);
            Drain(serverData);
        }
    }
}
