namespace TELRAVIK.VLM.LoggingEngine
{ 
  /// <summary>
  /// Describes the cause of a permission being granted or revoked.
  /// </summary>
  public enum PermissionChangeSource : byte
  {
    /// <summary>
    /// The change is because the client called an API.
    /// </summary>
    API = 0,

    /// <summary>
    /// The application user interface made the change.
    /// </summary>
    UI,

    /// <summary>
    /// The permission was granted automatically via an auto-request enabled package (when it didn't replace a serial number based license where users also had agreements).
    /// </summary>
    AutoPermissionRequest,

    /// <summary>
    /// The user manually requested this permission.
    /// </summary>
    ManualPermissionRequest,

    /// <summary>
    /// The user manually requested this permission with options.
    /// </summary>
    ManualPermissionRequestWithOptions,

    /// <summary>
    /// The user used the legacy request method to acquire the permission and an auto-granted agreement is established for migration purposes.
    /// </summary>
    LegacyPermissionRequest,

    /// <summary>
    /// A license file migration was done (by importing a different database). Therefore this permission is no longer applicable it existed before and can be cancelled.
    /// </summary>
    LicenseFileMigration,

    /// <summary>
    /// The database was restored from backup.
    /// </summary>
    Restore,

    /// <summary>
    /// The database is first being created with a license already formerly installed and the lending library started up.
    /// </summary>
    InitialDatabaseCreation,
  }
}
