using System;
using System.Collections.Generic;

namespace TELRAVIK.VLM.LoggingEngine
{
  /// <summary>
  /// Enumeration that describes why a client was detached.
  /// </summary>
  public enum ClientDetachSource : byte
  {
    /// <summary>
    /// The detach was initiated by the user.
    /// </summary> 
    UserInitiated = 0,

    /// <summary>
    /// The detach was initiated by the program.
    /// </summary>
    ProgramInitiated = 1,
  }

  /// <summary>
  /// Enumeration describing why a detached package ended its effect on a client's licensing.
  /// </summary>
  public enum DetachedPackageEndSource : byte
  {
    /// <summary>
    /// The client (user or machine) reconnected and before or during reconnection the app ran and ended the detached period.
    /// </summary>
    Reconnection = 0,

    /// <summary>
    /// The license was revoked and the detach was no longer valid.
    /// </summary>
    PermissionRemoved,

    /// <summary>
    /// The database was restored to an earlier point. All detachments are forgotten after a restore.
    /// </summary>
    Restore,
    
    /// <summary>
    /// The license migration (by importing a copy of an existing licensing database) ended the detach because clients will use the migrated database.
    /// </summary>
    LicenseFileMigration,
  }

  /// <summary>
  /// A writer of a form of licensing data to be kept by the application. Not all data the lending library knows about is kept by the application.
  /// The main requirement of the data is that it be then used to connect to a server. The information concerning the application's interaction
  /// with other components is recorded via an agreeement log file, not a database.
  /// </summary>
  public interface IApplicationDataWriter : IDisposable
  {
    /// <summary>
    /// Identifies the database in a unique manner.
    /// </summary>
    string DatabaseId { get; }

    /// <summary>
    /// The file path for the database storage file.
    /// </summary>
    string DatabaseFilePath { get; }

    /// <summary>
    /// The contents of the current license file used to decode checkouts and fill some information needed to update the database.
    /// </summary>
    string CurrentLicenseFileContents { get; }

    /// <summary>
    /// The configuration file used to generate the application's usable settings.
    /// </summary>
    string CurrentConfigXml { get; }

    /// <summary>
    /// Begins a transaction that can encapsulate a set of database calls and removes the performance overhead of issuing every 
    /// database command using an implicit transaction.
    /// </summary>
    Transaction BeginTransaction();

    /// <summary>
    /// Stores the provided lending library/application configuration file.
    /// </summary>
    /// <param name="contents">The contents of the application's config file to store. This determines how the application will be able to run overall.</param>
    /// <param name="transaction">A transaction to use to encapsulate multiple database calls.</param>
    void SetConfigXml(string contents, Transaction transaction = null);

    /// <summary>
    /// Stores the provided vendor daemon config.
    /// </summary>
    void SetVendorDaemonConfigXml(string contents, Transaction transaction = null);

    /// <summary>
    /// Informs the database about a permission with the provided package and client identifiers.
    /// </summary>
    /// <param name="packageName">The specific package being targeted.</param>
    /// <param name="packageVersion">The version of the package. This is only use to validate the name, it is not used to map back to a specific license.</param>
    /// <param name="clientName">The name of the client.</param>
    /// <param name="isUser">Whether the client is a user or machine</param>
    /// <param name="source">Why the permission is being recorded.</param>
    /// <param name="transaction">A transaction to use to encapsulate multiple database calls.</param>
    void PermissionAdded(string packageName, string packageVersion, string clientName, bool isUser, PermissionChangeSource source, Transaction transaction = null);

    /// <summary>
    /// Informs the database about a permission that is being removed with the provided package and client identifiers.
    /// </summary>
    /// <param name="packageName">The specific package being targeted.</param>
    /// <param name="packageVersion">The version of the package. This is only use to validate the name, it is not used to map back to a specific license.</param>
    /// <param name="clientName">The name of the client.</param>
    /// <param name="isUser">Whether the client is a user or machine</param>
    /// <param name="source">Why the permission is being recorded.</param>
    /// <param name="transaction">A transaction to use to encapsulate multiple database calls.</param>
    void PermissionRemoved(string packageName, string packageVersion, string clientName, bool isUser, PermissionChangeSource source, Transaction transaction = null);

    /// <summary>
    /// Changes the number of seats assigned to agreements an exisiting, already installed, license.
    /// </summary>
    /// <param name="packageName">The specific package being targeted.</param>
    /// <param name="packageVersion">The version of the package. This is only use to validate the name, it is not used to map back to a specific license.</param>
    /// <param name="agreementSeatDifferential">How many seats of a license the agreements use. This adjusts the base amount of 1.</param>
    /// <param name="transaction">A transaction to use to encapsulate multiple database calls.</param>
    void UpdateLicenseAssignmentCounts(string packageName, string packageVersion, int agreementSeatDifferential, Transaction transaction = null);
    

    /// <summary>
    /// Indicates that a new license file was installed from a specific contract.
    /// </summary>
    /// <param name="contents">The contents of the new license file that was installed.</param>
    /// <param name="contractId">The contract that granted the license.</param>
    /// <param name="contractExpirationDateUtc">The expiration date of the contract that granted the license.</param>
    /// <param name="transaction">A transaction to use to encapsulate multiple database calls.</param>
    void NewLicenseFileInstalled(string contents, string contractId, DateTime? contractExpirationDateUtc, Transaction transaction = null);

    /// <summary>
    /// Indicates that the provided license with the provided settings was added to the database.
    /// </summary>
    /// <param name="packageName">The specific package being targeted.</param>
    /// <param name="displayName">The display friendly name of the license/package.</param>
    /// <param name="serialNumber">The serial number of the license.</param>
    /// <param name="isUserBased">Whether the license is user based or computer based. Null means neither user nor computer based.</param>
    /// <param name="isConcurrent">Whether the license is concurrent or not.</param>
    /// <param name="agreementCount">The seats that agreements use. This adjusts the base count of 1.</param>
    /// <param name="transaction">A transaction to use to encapsulate multiple database calls.</param>
    void LicenseAdded(string packageName, string displayName, string serialNumber,
                      bool? isUserBased, bool isConcurrent, int agreementCount, Transaction transaction = null);

    /// <summary>
    /// Indicates that the provided license is no longer valid.
    /// </summary>
    /// <param name="packageName">The specific package being targeted.</param>
    /// <param name="transaction">A transaction to use to encapsulate multiple database calls.</param>
    void LicenseRemoved(string packageName, Transaction transaction = null);

    /// <summary>
    /// Indicates that the application data was restored using a backup file.
    /// </summary>
    void RestoredFromBackup(Transaction transaction = null);

    /// <summary>
    /// Indicates that the backup happed now.
    /// </summary>
    /// <param name="transaction">A transaction to use to encapsulate multiple database calls.</param>
    void SetLastBackupTimeAsNow(Transaction transaction = null);

    /// <summary>
    /// Indicates that the overdraft settings on the lending library side changed.
    /// </summary>
    /// <param name="enabled">True if overdraft is a valid use of when checking out licenses.</param>
    /// <param name="overdraftPercentage">How much more than the current agreements deserve that the user sets up.</param>
    /// <param name="payAsYouGo">If true, then overdraft will only go a seat at a time and calculates overdraft at the end of each monthly interval.</param>
    /// <param name="transaction">A transaction to use to encapsulate multiple database calls.</param>
    void GlobalOverdraftSettingsChanged(bool enabled, int overdraftPercentage, bool payAsYouGo, Transaction transaction = null);

    /// <summary>
    /// Informs the database that the client was detached and the details around the packages and their seats being detached.
    /// </summary>
    void ClientDetached(string clientName, bool isUser, bool isHomeLicense, DateTime? expirationDateUtc,
                        IEnumerable<Package> packages, string hostIdLockedTo, ClientDetachSource source, Transaction transaction = null);

    /// <summary>
    /// Informs the database that a detached client reconnected with a server.
    /// </summary>
    void ClientAttached(string clientName, bool isUser, bool isHomeLicense, Transaction transaction = null);

    /// <summary>
    /// Gets the last retrieved set of licensing information for the provided package.
    /// </summary>
    IEnumerable<LicenseInUse> GetCurrentlyInUse(string packageName);

    /// <summary>
    /// Imports the data in another database with the assumption that the remote database is the primary database.
    /// This means that for conflicts, the other database wins.
    /// Conflicts means if an item that supports a lifetime is being updated where that item already exsits in the database.
    /// Lifetimes are when a value is retained for a period of time for all time, e.g. entering a permission, leaving a permission.
    /// They're visible on agreement logs and may impact reports to other systems consuming the agreement logs.
    /// </summary>
    /// <param name="primaryFilePath">path to the database that supercedes the other on the same data.</param>
    bool ImportAllData(string primaryFilePath);

    /// <summary>
    /// Gets all the currently known secondary databases.
    /// Returns an empty collection if there are no secondary databases.
    /// </summary>
    IEnumerable<string> GetAllLinkedDatabasesFilePaths();

    /// <summary>
    /// Deletes all the current data in the database and leaves it as if it was created anew.
    /// </summary>
    void DeleteAllData();
  }
}
