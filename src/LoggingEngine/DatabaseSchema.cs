/*
 * Builds the SQL used to create and upgrade the logging databases by reflecting over this class's
 * own private static members. Each property marked CreationSql returns one CREATE TABLE statement.
 * Each method marked UpdateSql takes the version being upgraded from and returns one statement, or
 * blank to contribute nothing. The public entry points choose a database location. The private
 * helpers then keep only members whose attribute flags include that location, order them by the
 * attribute's DatabaseElement value and return the strings. Adding a correctly attributed member
 * is enough to include it, since nothing else lists the members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TELRAVIK.VLM.DatabaseCommon;

namespace TELRAVIK.VLM.LoggingEngine
{
	/// <summary>Static class to encapsulate all of the specific database property
	/// + SQL creation and upgrade statements</summary>
	internal static class DatabaseSchema
	{
		/// <summary>Return all of the SQL to execute when creating a brand new
		/// primary database</summary>
		/// <returns>An IEnumerable of strings, each full SQL statement, etc</returns>
		public static IEnumerable<string> GetPrimaryCreationSql()
		{
			// Tables tagged with Main, whether alone or combined with other locations, are
			// returned here.
			return GetCreationSql(Locations.Main);
		}

		/// <summary>Return all of the SQL to execute when creating a brand new
		/// archive database</summary>
		/// <returns>An IEnumerable of strings, each full SQL statement, etc</returns>
		public static IEnumerable<string> GetArchiveCreationSql()
		{
			// An archive gets only the tables whose flags include Archive, so the Current-style
			// tables tagged Main | Agreement are left out.
			return GetCreationSql(Locations.Archive);
		}

		/// <summary>Return all of the SQL to execute when creating a brand new
		/// agreement database</summary>
		/// <returns>An IEnumerable of strings, each full SQL statement, etc</returns>
		public static IEnumerable<string> GetAgreementCreationSql()
		{
			// Agreement is the only location that receives CustomField, CustomFieldData, AdminInfo
			// and Client.
			return GetCreationSql(Locations.Agreement);
		}

		/// <summary>
		/// updateFrom is passed unchanged to every UpdateSql method that applies to Main.
		/// </summary>
		public static IEnumerable<string> GetPrimaryUpgradeSql(Version updateFrom)
		{
			return GetUpdateSql(Locations.Main, updateFrom);
		}

		/// <summary>
		/// Only UpdateSql methods whose flags include Archive are invoked, each receiving
		/// updateFrom.
		/// </summary>
		public static IEnumerable<string> GetArchiveUpgradeSql(Version updateFrom)
		{
			return GetUpdateSql(Locations.Archive, updateFrom);
		}

		/// <summary>
		/// The query is deferred, so reflection and the property getters run each time the result
		/// is enumerated, not when this method returns. A property without a CreationSql attribute
		/// yields no pairs from the inner from clause and is skipped. orderby is a stable sort, so
		/// Table entries come before Index and Property entries. Within one element the order
		/// follows GetProperties, which the runtime does not guarantee to be declaration order. For
		/// Archive, the result contains DatabaseInfo and ErrorEvent but not FileDatastore or
		/// CheckoutCurrent.
		/// </summary>
		private static IEnumerable<string> GetCreationSql(Locations singleLocation)
		{
			return from i in from property in typeof(DatabaseSchema).GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
								 from CreationSqlAttribute attribute in property.GetCustomAttributes(typeof(CreationSqlAttribute), false)
								 select new { property, attribute }
						 where i.attribute.IsInLocation(singleLocation)
						 orderby i.attribute.Element
						 select i.property.GetValue(null, null) as string;
		}

		/// <summary>
		/// Methods are filtered and ordered before they are invoked, and invocation happens lazily
		/// during enumeration. Each invocation passes updateFrom in a one-element argument array. A
		/// tagged method must therefore take exactly one Version parameter, or Invoke throws. A
		/// method that returns null, empty or whitespace is dropped after the call, which lets a
		/// step decide from updateFrom to emit nothing. The `into i` continuation re-scopes the
		/// pair so the null check can see the produced string.
		/// </summary>
		private static IEnumerable<string> GetUpdateSql(Locations singleLocation, Version updateFrom)
		{
			return (from i in from method in typeof(DatabaseSchema).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
												from UpdateSqlAttribute attribute in method.GetCustomAttributes(typeof(UpdateSqlAttribute), false)
												select new { method, attribute }
						where i.attribute.IsInLocation(singleLocation)
						orderby i.attribute.Element
						select new { i, sqlStatement = i.method.Invoke(null, new object[] { updateFrom }) as string }
					into i
						where !string.IsNullOrWhiteSpace(i.sqlStatement)
						select i.sqlStatement);
		}

		#region Attributes

		/// <summary>
		/// With bit values 1, 2 and 4, a combination such as Main | Agreement is 5 and can be
		/// tested per location.
		/// </summary>
		[Flags]
		private enum Locations
		{
			Main = ( 1 << 0 ),
			Archive = ( 1 << 1 ),
			Agreement = ( 1 << 2 ),
		}

		/// <summary>
		/// The numeric order of these members (Table = 0, Index = 1, Property = 2) is the sort key
		/// for both helpers. Reordering them changes the order in which statements are produced,
		/// for example whether property updates run before table creation.
		/// </summary>
		private enum DatabaseElement
		{
			Table,
			Index,
			Property,
		}

		/// <summary>
		/// Both attribute kinds share this base, so GetCreationSql and GetUpdateSql can filter and
		/// sort in the same way.
		/// </summary>
		private abstract class SqlAttribute : Attribute
		{
			/// <summary>
			/// Holds the combined location flags given in the attribute usage, such as Main |
			/// Archive | Agreement.
			/// </summary>
			private readonly Locations locations;

			protected SqlAttribute(DatabaseElement databaseElement, Locations locations)
			{
				this.locations = locations;
				Element = databaseElement;
			}

			public DatabaseElement Element { get; private set; }

			/// <summary>
			/// HasFlag is true only when every bit of the argument is set. For example, (Main |
			/// Agreement).HasFlag(Archive) is 5 tested against 2, which is false. A combined
			/// argument such as Main | Archive would match only members tagged with both locations.
			/// </summary>
			public bool IsInLocation(Locations singleLocation)
			{
				return locations.HasFlag(singleLocation);
			}
		}

		/// <summary>
		/// Only properties can carry this attribute. AllowMultiple is left at its default of false,
		/// so each property has at most one creation entry.
		/// </summary>
		[AttributeUsage(AttributeTargets.Property)]
		private sealed class CreationSqlAttribute : SqlAttribute
		{
			public CreationSqlAttribute(DatabaseElement databaseElement, Locations locations)
				: base(databaseElement, locations) { }
		}

		/// <summary>
		/// Limited to methods, because GetUpdateSql reads this attribute through GetMethods and
		/// then calls Invoke on the method.
		/// </summary>
		[AttributeUsage(AttributeTargets.Method)]
		private sealed class UpdateSqlAttribute : SqlAttribute
		{
			public UpdateSqlAttribute(DatabaseElement databaseElement, Locations locations)
				: base(databaseElement, locations) { }
		}

		#endregion

		#region The creation SQL for table types

		/// <summary>
		/// Created in all three locations. Unlike CheckoutCurrent, its key is not ROWGUIDCOL.
		/// CheckinTime and CheckinSource are nullable, so a row can be stored before any check-in
		/// values exist.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string CheckoutDuration
		{
			get
			{
				return
@"CREATE TABLE CheckoutDuration (
                            Checkout_GUID                       uniqueidentifier PRIMARY KEY,
                            PackageName                         nvarchar(64),
                            PackageVersion                      nvarchar(32),
                            Username                            nvarchar(64),
                            ComputerName                        nvarchar(64),
                            CheckoutTime                        datetime,
                            CheckoutResult                      int,
                            CheckinTime                         datetime NULL,
                            CheckinSource                       tinyint NULL
                        )";
			}
		}

		/// <summary>
		/// Not created in archives. The UNIQUE constraint means a second row for the same Username,
		/// FlexComputerName and PackageName is rejected by the database.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Agreement)]
		private static string CheckoutCurrent
		{
			get
			{
				return
@"CREATE TABLE CheckoutCurrent (
                            Checkout_GUID                       uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            PackageName                         nvarchar(64),
                            PackageVersion                      nvarchar(32),
                            Username                            nvarchar(64),
                            FlexComputerName                    nvarchar(64),
                            ComputerName                        nvarchar(64),
                            CheckoutTime                        datetime,
                            ConfirmedCheckout                   bit DEFAULT 0,
                            ServerSession_GUID                  uniqueidentifier,
                            UNIQUE (Username, FlexComputerName, PackageName)
                        )";
			}
		}
		
		/// <summary>
		/// Uniqueness is on ClientName, PackageName and IsUser, so one client name can hold one
		/// user row and one non-user row for the same package.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Agreement)]
		private static string CheckoutCurrentViaDisconnection
		{
			get
			{
				return
@"CREATE TABLE CheckoutCurrentViaDisconnection (
                            Checkout_GUID                       uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            PackageName                         nvarchar(64),
                            PackageVersion                      nvarchar(32),
                            ClientName                          nvarchar(64),
                            IsUser                              bit,
                            CheckoutTime                        datetime,
                            InitialDisconnectionTime            datetime,
                            ExpirationDate                      datetime NULL,
                            UNIQUE (ClientName, PackageName, IsUser)
                        )";
			}
		}

		/// <summary>
		/// IsHomeLicense is part of the unique key. The same client and package can therefore have
		/// one home-license row and one other row at the same time.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Agreement)]
		private static string DetachedPackageCurrent
		{
			get
			{
				return
@"CREATE TABLE DetachedPackageCurrent (
                            DetachedPackage_GUID                uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            PackageName                         nvarchar(64),
                            PackageVersion                      nvarchar(32),
                            ClientName                          nvarchar(64),
                            IsUser                              bit,
                            ExpirationDate                      datetime NULL,
                            IsHomeLicense                       bit,
                            HostIdLockedTo                      nvarchar(64),
                            StartTime                           datetime,
                            StartSource                         tinyint,
                            UNIQUE (ClientName, PackageName, IsUser, IsHomeLicense)
                        )";
			}
		}

		/// <summary>
		/// Shares the columns of DetachedPackageCurrent without its UNIQUE constraint, and adds
		/// EndTime and EndSource. Unlike the current table, it is also created in archives.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string DetachedPackageDuration
		{
			get
			{
				return
@"CREATE TABLE DetachedPackageDuration (
                            DetachedPackage_GUID                uniqueidentifier PRIMARY KEY,
                            PackageName                         nvarchar(64),
                            PackageVersion                      nvarchar(32),
                            ClientName                          nvarchar(64),
                            IsUser                              bit,
                            ExpirationDate                      datetime NULL,
                            IsHomeLicense                       bit,
                            HostIdLockedTo                      nvarchar(64),
                            StartTime                           datetime,
                            StartSource                         tinyint,
                            EndTime                             datetime,
                            EndSource                           tinyint
                        )";
			}
		}

		/// <summary>
		/// Present in every location. ErrorDump is ntext, so its length is not limited by an
		/// nvarchar size.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string ErrorEvent
		{
			get
			{
				return
@"CREATE TABLE ErrorEvent (
                            ErrorEvent_GUID                     uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            EventTime                           datetime,
                            ErrorDump                           ntext,
                            OriginHash                          int
                        )";
			}
		}

		/// <summary>
		/// Main-only table. Contents defaults to an empty string when an insert omits it.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main)]
		private static string FileDatastore
		{
			get
			{
				return
@"CREATE TABLE FileDatastore (
                            FileDatastore_GUID                  uniqueidentifier PRIMARY KEY,
                            Contents                            ntext DEFAULT '',
                            LastModified                        datetime
                        )";
			}
		}

		/// <summary>
		/// Both GlobalOverdraftPercentage and IsPayAsYouGo are nullable, so an event row can record
		/// a change to either value alone.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string GlobalOverdraftChangedEvent
		{
			get
			{
				return
@"CREATE TABLE GlobalOverdraftChangedEvent (
                            GlobalOverdraftChangedEvent_GUID    uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            EventTime                           datetime,
                            GlobalOverdraftPercentage           tinyint NULL,
                            IsPayAsYouGo                        bit NULL
                        )";
			}
		}

		/// <summary>
		/// Main-only table with a single uniqueidentifier value stored against each key.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main)]
		private static string KnownValue
		{
			get
			{
				return
@"CREATE TABLE KnownValue (
                            KnownValue_GUID                     uniqueidentifier PRIMARY KEY,
                            Value                               uniqueidentifier
                        )";
			}
		}

		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string InstallNewLicenseFileEvent
		{
			get
			{
				return
@"CREATE TABLE InstallNewLicenseFileEvent (
                            InstallNewLicenseFileEvent_GUID     uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            EventTime                           datetime,
                            LicenseFileContents                 ntext
                        )";
			}
		}

		/// <summary>
		/// EndTime is nullable, so a row can exist with only its StartTime set.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string LicenseCount
		{
			get
			{
				return
@"CREATE TABLE LicenseCount (
                            LicenseCount_GUID                   uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            PackageName                         nvarchar(64),
                            AgreementCount                      int,
                            StartTime                           datetime,
                            EndTime                             datetime NULL
                        )";
			}
		}

		/// <summary>
		/// UNIQUE (PackageName) limits this table to one info row per package name.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string LicenseInfo
		{
			get
			{
				return
@"CREATE TABLE LicenseInfo (
                            LicenseInfo_GUID                    uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            PackageName                         nvarchar(64),
                            DisplayName                         nvarchar(256),
                            IsUser                              bit NULL,
                            IsConcurrent                        bit,
                            SerialNumber                        nvarchar(64),
                            UNIQUE (PackageName)
                        )";
			}
		}

		/// <summary>
		/// Main-only. Filename is nvarchar(256), so longer paths do not fit this column.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main)]
		private static string LinkedDatabase
		{
			get
			{
				return
@"CREATE TABLE LinkedDatabase (
                            LinkedDatabase_GUID                 uniqueidentifier PRIMARY KEY,
                            NewestEndDateInDatabase             datetime,
                            Filename                            nvarchar(256)
                        )";
			}
		}

		/// <summary>
		/// Main-only table in which Time is nullable.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main)]
		private static string Event
		{
			get
			{
				return
@"CREATE TABLE Event (
                            Event_GUID                          uniqueidentifier PRIMARY KEY,
                            Time                                datetime NULL
                        )";
			}
		}

		/// <summary>
		/// IsOverdraftSeat defaults to 0 when an insert omits it. Uniqueness on ClientName,
		/// PackageName and IsUser allows one current permission per client kind and package.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Agreement)]
		private static string PermissionCurrent
		{
			get
			{
				return
@"CREATE TABLE PermissionCurrent (
                            Permission_GUID                     uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            PackageName                         nvarchar(64),
                            PackageVersion                      nvarchar(32),
                            ClientName                          nvarchar(64),
                            IsUser                              bit,
                            GrantTime                           datetime,
                            GrantSource                         tinyint,
                            IsOverdraftSeat                     bit DEFAULT 0,
                            UNIQUE (ClientName, PackageName, IsUser)
                        )";
			}
		}

		/// <summary>
		/// Adds RemovalTime and RemovalSource to the PermissionCurrent columns, has no UNIQUE
		/// constraint, and is also created in archives. IsOverdraftSeat has no default here.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string PermissionDuration
		{
			get
			{
				return
@"CREATE TABLE PermissionDuration (
                            Permission_GUID                     uniqueidentifier PRIMARY KEY,
                            PackageName                         nvarchar(64),
                            PackageVersion                      nvarchar(32),
                            ClientName                          nvarchar(64),
                            IsUser                              bit,
                            GrantTime                           datetime,
                            GrantSource                         tinyint,
                            IsOverdraftSeat                     bit,
                            RemovalTime                         datetime,
                            RemovalSource                       tinyint
                        )";
			}
		}
		
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string RestoredFromBackupEvent
		{
			get
			{
				return
@"CREATE TABLE RestoredFromBackupEvent (
                            RestoredFromBackupEvent_GUID        uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            EventTime                           datetime
                        )";
			}
		}
		
		/// <summary>
		/// The same layout as LicenseCount, except that AgreementSeatDifferential takes the place
		/// of AgreementCount.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string SeatAssignmentCount
		{
			get
			{
				return
@"CREATE TABLE SeatAssignmentCount (
                            SeatAssignmentCount_GUID            uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            PackageName                         nvarchar(64),
                            AgreementSeatDifferential           int,
                            StartTime                           datetime,
                            EndTime                             datetime NULL
                        )";
			}
		}

		/// <summary>
		/// Agreement-only table.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Agreement)]
		private static string CustomField
		{
			get
			{
				return
@"CREATE TABLE CustomField (
                            CustomField_GUID                    uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            Id                                  int,
                            FieldName                           nvarchar(256),
                            SpecialCustomField                  tinyint
                        )";
			}
		}

		/// <summary>
		/// The UNIQUE pair allows one stored value for each combination of client and custom field.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Agreement)]
		private static string CustomFieldData
		{
			get
			{
				return
@"CREATE TABLE CustomFieldData (
                            CustomFieldData_GUID                uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            Client_GUID                         uniqueidentifier,
                            CustomField_GUID                    uniqueidentifier,
                            Value                               nvarchar(256),
                            UNIQUE (Client_GUID, CustomField_GUID)
                        )";
			}
		}

		/// <summary>
		/// Created in all three locations and keyed to a checkout through Checkout_GUID.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string CheckoutComponent
		{
			get
			{
				return
@"CREATE TABLE CheckoutComponent (
                            CheckoutComponent_GUID              uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            Checkout_GUID                       uniqueidentifier,
                            ComponentName                       nvarchar(64),
                            ComponentVersionRequested           nvarchar(32),
                            UNIQUE (Checkout_GUID, ComponentName, ComponentVersionRequested) --This ensures we don't get duplicate data from heartbeat checkouts
                        )";
			}
		}

		/// <summary>
		/// Main-only table. BeginDateTime, EndDateTime and LastFinishedStage are stored in a single
		/// table row format.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main)]
		private static string CurrentArchivalState
		{
			get
			{
				return
@"CREATE TABLE CurrentArchivalState (
                            CurrentArchivalState_GUID           uniqueidentifier PRIMARY KEY,
                            BeginDateTime                       datetime,
                            EndDateTime                         datetime,
                            LastFinishedStage                   tinyint
                        )";
			}
		}

		/// <summary>
		/// Created in every location. Its VlmVersion column is the value rewritten by
		/// UpgradeDatabaseInfoVlmVersion.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Archive | Locations.Agreement)]
		private static string DatabaseInfo
		{
			get
			{
				return
@"CREATE TABLE DatabaseInfo (
                            DatabaseInfo_GUID                   uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            VlmVersion                          nvarchar(32),
                            OldestEndDateInDatabase             datetime,
                            NewestEndDateInDatabase             datetime NULL,
                            Type                                tinyint
                        )";
			}
		}

		/// <summary>
		/// Agreement-only table with four nvarchar(256) text columns.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Agreement)]
		private static string AdminInfo
		{
			get
			{
				return
@"CREATE TABLE AdminInfo (
                            AdminInfo_GUID                      uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            Name                                nvarchar(256),
                            Email                               nvarchar(256),
                            Phone                               nvarchar(256),
                            Url                                 nvarchar(256)
                        )";
			}
		}

		/// <summary>
		/// Agreement-only. ComputerId is nullable and limited to 32 characters.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Agreement)]
		private static string Client
		{
			get
			{
				return
@"CREATE TABLE Client (
                            Client_GUID                         uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            ClientName                          nvarchar(64),
                            IsUser                              bit,
                            ComputerId                          nvarchar(32) NULL
                        )";
			}
		}

		/// <summary>
		/// Main and Agreement only. The UNIQUE constraint rejects a second row with the same
		/// ContractExpiration and ContractId pair.
		/// </summary>
		[CreationSql(DatabaseElement.Table, Locations.Main | Locations.Agreement)]
		private static string ContractPeriod
		{
			get
			{
				return
@"CREATE TABLE ContractPeriod (
                            ContractPeriod_GUID                 uniqueidentifier ROWGUIDCOL PRIMARY KEY,
                            ContractId                          nvarchar(64),
                            ContractExpiration                  datetime NULL,
                            InstallNewLicenseFileEvent_GUID     uniqueidentifier,
                            UNIQUE (ContractExpiration, ContractId)
                        )";
			}
		}

		#endregion

		#region Upgrade SQL

		/// <summary>
		/// Tagged as a Property element, so it sorts after any Table or Index steps for Main and
		/// Archive. The statement has no WHERE clause, so it sets VlmVersion on every DatabaseInfo
		/// row to SQLiteUtils.CurrentVersion. The result is never blank, so GetUpdateSql always
		/// includes it whatever upgradeFrom is.
		/// </summary>
		[UpdateSql(DatabaseElement.Property, Locations.Main | Locations.Archive)]
		private static string UpgradeDatabaseInfoVlmVersion(Version upgradeFrom)
		{
			return SQLiteUtils.FormatString("UPDATE DatabaseInfo SET VlmVersion = '{0}'", SQLiteUtils.CurrentVersion.ToString());
		}

		#endregion
	}
}
