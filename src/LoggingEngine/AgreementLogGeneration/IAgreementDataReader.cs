using System;
using System.Collections.Generic;

namespace TELRAVIK.VLM.LoggingEngine
{
  /// <summary>
  /// Reads the usage data as well as the lending library data that an agreement log is made of.
  /// </summary>
  public interface IAgreementDataReader : IUsageDataReader
  {
    /// <summary>
    /// The information about the administrator.
    /// </summary>
    AdminInfo AdminInfo { get; }

    /// <summary>
    /// Retrieves the custom fields defined for clients.
    /// </summary>
    IEnumerable<CustomFieldInfo> GetCustomFieldInfo();

    /// <summary>
    /// Retrieves all known clients.
    /// </summary>
    IEnumerable<Client> GetClients();

    /// <summary>
    /// Retrieves all known licenses.
    /// </summary>
    IEnumerable<LicenseInfo> GetLicenses();

    /// <summary>
    /// Retrieves the permissions currently assigned.
    /// </summary>
    IEnumerable<PermissionAssignment> GetCurrentPermissions();

    /// <summary>
    /// Retrieves all detached packages.
    /// </summary>
    IEnumerable<DetachedPackageInfo> GetAllDetachedPackages();

    /// <summary>
    /// Retrieves the max number of total seats of a package over the provided date range.
    /// </summary>
    int GetMaxTotalSeats(string packageName, DateTime startTime, DateTime endTime, TimeZoneInfo timeZone);

    /// <summary>
    /// Retrieves the component activity over the provided date range.
    /// </summary>
    IEnumerable<Activity> GetComponentActivity(DateTime startTime, DateTime endTime, TimeZoneInfo timeZone);
  }
}
