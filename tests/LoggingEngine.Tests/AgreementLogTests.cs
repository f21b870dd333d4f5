/*
 * Runs the agreement-log path end to end and guards its entry points. Application and server
 * writers fill a new database, the generator exports a full and a partial XML log, the full log is
 * converted into an agreement database, and the agreement reader must return what the writers put
 * in. The other tests check refusals and the process log. The generator must refuse before a
 * primary database exists and refuse a caller assembly without the library's key, and the reader
 * must refuse an archive database. The process log must keep its level and write braces literally.
 * Each test begins with its own new data folder, so rows from one test never reach another.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml.Linq;
using Microsoft.Win32;
using TELRAVIK.VLM.LoggingEngine;
using Xunit;

namespace TELRAVIK.VLM.LoggingEngine.Tests
{
    public class AgreementLogTests
    {
        [Fact]
        public void AgreementLogsAreWrittenAndTheFullOneReadsBackAsAnAgreementDatabase()
        {
            // The folder comes from the returned database path, so the XML logs and the converted
            // database are written beside the primary database.
            var folder = Path.GetDirectoryName(Vlm.UseNewDataFolder());
            // These calls give every report read at the end something to find: a license file with
            // a contract id, a license with 3 seats, a seat differential of 2, a permission and a
            // detached package.
            using (var applicationData = LoggingFactory.CreateApplicationDataWriter())
            {
                applicationData.NewLicenseFileInstalled("LICENSE FILE", "CONTRACT-7", null);
                applicationData.LicenseAdded("PKG", "Package", "SN-1", true, false, 3);
                applicationData.UpdateLicenseAssignmentCounts("PKG", "1.0", 2);
                applicationData.PermissionAdded("PKG", "1.0", "alice", true, PermissionChangeSource.UI);
                applicationData.ClientDetached("alice", true, true, null, new[] { new Package("PKG", "1.0") }, "HOST", ClientDetachSource.UserInitiated);
            }
            using (var serverData = LoggingFactory.CreateServerDataWriter())
            {
                // The server writer opens only after the application writer is disposed; its
                // checkout and checkin supply the component and hours checked at the end.
                Vlm.CheckoutAndCheckin(serverData, "PKG", Vlm.Alice);
            }

            var generator = LoggingFactory.CreateAgreementLogGenerator();
            var adminInfo = new AdminInfo("Ada", "ada@example.com", "555-0100", "http://example.com");
            var customFields = new[] { new CustomFieldInfo(1, "Department", SpecialCustomField.Department) };
            var clients = new[] { new Client("alice", true, null, new[] { new CustomFieldValue(1, "Research") }) };
            var fullLog = Path.Combine(folder, "full.xml");
            var partialLog = Path.Combine(folder, "partial.xml");
            var agreementDatabase = Path.Combine(folder, "agreement.db");
            Assert.Equal(GenerateAgreementLogResult.Success, generator.GenerateFullAgreementLog(fullLog, Vlm.Start, Vlm.End, adminInfo, customFields, clients, Vlm.None));
            Assert.Equal(GenerateAgreementLogResult.Success, generator.GeneratePartialAgreementLog(partialLog, adminInfo, customFields, clients, Vlm.None));
            // The partial log is checked only by its table names: it must carry current
            // permissions and must leave out checkout durations.
            var partialTables = XDocument.Load(partialLog).Root.Elements("table").Select(table => (string)table.Attribute("name")).ToList();
            Assert.Contains("PermissionCurrent", partialTables);
            Assert.DoesNotContain("CheckoutDuration", partialTables);
            // The contract id given to NewLicenseFileInstalled comes back as the serviceId
            // attribute on the full log's root element.
            Assert.Equal("CONTRACT-7", (string)XDocument.Load(fullLog).Root.Attribute("serviceId"));
            // Conversion turns the full XML log into a database file, and the agreement reader
            // below opens only that file.
            Assert.Equal(GenerateAgreementLogResult.Success, generator.ConvertXmlLogToDatabase(fullLog, agreementDatabase, Vlm.None));

            var agreementData = LoggingFactory.CreateAgreementDataReader(agreementDatabase);
            Assert.Equal("ada@example.com", agreementData.AdminInfo.Email);
            var customField = agreementData.GetCustomFieldInfo().Single();
            Assert.Equal(new object[] { 1, "Department", SpecialCustomField.Department }, new object[] { customField.Id, customField.Name, customField.SpecialCustomField });
            var client = agreementData.GetClients().Single();
            Assert.Equal(new object[] { "alice", true, "Research" }, new object[] { client.Name, client.IsUser, client.CustomFieldValues.Single().Value });
            // LicenseAdded with the booleans true then false is expected to be reported as the
            // user-based model.
            Assert.Equal(LicenseModel.UserBased, agreementData.GetLicenses().Single(license => license.PackageName == "PKG").LicenseModel);
            Assert.Equal("PKG", agreementData.GetCurrentPermissions().Single(permission => permission.ClientName == "alice").PackageName);
            var detached = agreementData.GetAllDetachedPackages().Single();
            Assert.Equal(new object[] { "PKG", "alice", true, "HOST" }, new object[] { detached.PackageName, detached.ClientName, detached.IsHomeLicense, detached.HostIdLockedTo });
            // Worked number: LicenseAdded gave the package 3 seats and
            // UpdateLicenseAssignmentCounts added 2, so the maximum total is 3 + 2 = 5.
            Assert.Equal(5, agreementData.GetMaxTotalSeats("PKG", Vlm.Start, Vlm.End, TimeZoneInfo.Utc));
            Assert.Equal("Component", agreementData.GetComponentActivity(Vlm.Start, Vlm.End, TimeZoneInfo.Utc).Single(activity => activity.ClientName == "alice").PackageName);
            // The checkout made by the server writer must show as positive hours for that client
            // in the monthly activity.
            Assert.Contains(agreementData.GetLicenseActivity("PKG", true, Vlm.Start, Vlm.End, TimeInterval.Monthly, Vlm.None, TimeZoneInfo.Utc), activity => activity.ClientName == "alice" && activity.HoursUsed > 0);
        }

        [Fact]
        public void ReaderRefusesAnArchiveDatabaseAndGeneratorRefusesWithoutAPrimaryOne()
        {
            var database = Vlm.UseNewDataFolder();
            // No writer has run in the new folder yet, so there is no primary database and the
            // generator throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => LoggingFactory.CreateAgreementLogGenerator());
            // Opening and disposing an application writer, with no calls, is enough to create the
            // primary database used by the rest of the test.
            using (LoggingFactory.CreateApplicationDataWriter())
            {
            }
            // A caller from an assembly without the library's key, saved beside the database and loaded from there.
            var folder = Path.GetDirectoryName(database);
            // The dynamic assembly is saved to disk and later loaded by path, so the caller is a
            // real file with a location in the data folder.
            var unsigned = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Unsigned"), AssemblyBuilderAccess.Save, folder);
            var caller = unsigned.DefineDynamicModule("Unsigned", "Unsigned.dll").DefineType("Caller", TypeAttributes.Public);
            var il = caller.DefineMethod("Create", MethodAttributes.Public | MethodAttributes.Static, typeof(object), Type.EmptyTypes).GetILGenerator();
            // The emitted method only calls CreateAgreementLogGenerator and returns the result, so
            // the method calling the factory belongs to the assembly without the key.
            il.Emit(OpCodes.Call, typeof(LoggingFactory).GetMethod("CreateAgreementLogGenerator"));
            il.Emit(OpCodes.Ret);
            caller.CreateType();
            unsigned.Save("Unsigned.dll");
            var create = Assembly.LoadFrom(Path.Combine(folder, "Unsigned.dll")).GetType("Caller").GetMethod("Create");
            // Reflection wraps whatever the invoked method throws in TargetInvocationException, so
            // the refusal itself is checked on InnerException.
            var refused = Assert.Throws<TargetInvocationException>(() => create.Invoke(null, null));
            Assert.IsType<UnauthorizedAccessException>(refused.InnerException);
            // An archive database: both end dates set, Type 1.
            Vlm.Execute(database, "UPDATE DatabaseInfo SET Type = 1, NewestEndDateInDatabase = OldestEndDateInDatabase");
            Assert.Throws<InvalidOperationException>(() => LoggingFactory.CreateAgreementDataReader(database));
        }

        [Fact]
        public void LogErrorWritesItsLineToTheProcessLogInTheDataFolder()
        {
            Vlm.UseNewDataFolder();
            var message = "Logged by a test " + Guid.NewGuid();
            // The first call passes the message as a format argument. The second places braces
            // directly in the format string, and the text must still be written literally, braces
            // included, rather than fail.
            Logger.LogError("{0}", message);
            Logger.LogError("{" + message + "}");

            // The search is recursive from the root, so the line is found in whichever log file
            // under the data folder received it.
            var logFiles = Directory.GetFiles(Vlm.Root, "*.log", SearchOption.AllDirectories);
            Assert.Contains(logFiles, logFile => File.ReadAllText(logFile).Contains("[Error] " + message));
            Assert.Contains(logFiles, logFile => File.ReadAllText(logFile).Contains("[Error] {" + message + "}"));
        }

        [Fact]
        public void LogLevelExceptionLogsExceptionsButNotErrors()
        {
            // The log level is read once per process: a domain of its own reads it afresh.
            var domain = AppDomain.CreateDomain("LogLevel", null, AppDomain.CurrentDomain.SetupInformation);
            // DoCallBack runs the static method inside the new domain. The log text comes back
            // through SetData and GetData before the domain is unloaded.
            domain.DoCallBack(LogAtLevelException);
            var log = (string)domain.GetData("log");
            AppDomain.Unload(domain);

            // With the level set to Exception, the error call must write nothing while the
            // exception call is still written.
            Assert.DoesNotContain("[Error]", log);
            Assert.Contains("[Exception] An exception", log);
        }

        private static void LogAtLevelException()
        {
            var folder = Path.GetDirectoryName(Vlm.UseNewDataFolder());
            // LogLevel is set before this domain's first log call, because the level is read only
            // once.
            Registry.SetValue(Vlm.Key, "LogLevel", "Exception");
            Logger.LogError("An error");
            Logger.LogException("An exception");
            // Info is written back afterwards, so the value does not carry over to tests that read
            // the registry later.
            Registry.SetValue(Vlm.Key, "LogLevel", "Info");
            // The new folder must hold exactly one log file; Single throws if there are none or
            // several.
            AppDomain.CurrentDomain.SetData("log", File.ReadAllText(Directory.GetFiles(folder, "*.log").Single()));
        }
    }
}
