using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TELRAVIK.VLM.LoggingEngine
{
  /// <summary>
  /// Abstracts the transport layer in collecting usage data for reporting on usage within consoles and reports about the usage of the application.
  /// </summary>
  public interface IUsageDataReader
  {
    /// <summary>
    /// Retrieves all client licensing information for a specific package associated with a user or machine client over the specific date range.
    /// </summary>
    IEnumerable<Activity> GetLicenseActivity(string packageName, bool isUser, DateTime startTime, DateTime endTime, TimeInterval intervalMode,
                                             System.Threading.CancellationToken cancelToken, TimeZoneInfo timeZone = null);
    
    /// <summary>
    /// Retrieves all licensing information for a specific user or machine over the specific date range.
    /// Invalid peroids are where the client wasn't using the application.
    /// </summary>
    IEnumerable<Activity> GetClientActivity(string clientName, bool isUser, DateTime startTime, DateTime endTime, TimeInterval intervalMode,
                                             System.Threading.CancellationToken cancelToken, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Retrieves all license checkouts with the number of seats used.
    /// This function is all the raw usage collected. There is no filtering.
    /// </summary>
    IEnumerable<SeatCount> GetMaxSeatAssignments(string packageName, DateTime startTime, DateTime endTime, TimeInterval intervalMode, 
                                                 System.Threading.CancellationToken cancelToken, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Retrieves the max number of seats that agreements should have been consuming at a particular point in time.
    /// </summary>
    IEnumerable<SeatCount> GetMaxAgreementSeats(string packageName, DateTime startTime, DateTime endTime, TimeInterval intervalMode,
                                        System.Threading.CancellationToken cancelToken, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Retrieves the crossings above the standard number of seats consumed by checkouts listed as system agreements as crossings above the 
    /// available amount of seats plus an overdraft factor.
    /// The returned list contains the number of seats that were taken above the value at the time.
    /// </summary>
    IEnumerable<ClientEvent> GetOverdraftEvents(string packageName, DateTime startTime, DateTime endTime,
                                            System.Threading.CancellationToken cancelToken, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Retrieves the max number of seats currently being used using checkout events.
    /// </summary>
    IEnumerable<SeatCount> GetMaxCheckoutCounts(string packageName, DateTime startTime, DateTime endTime, TimeInterval intervalMode,
                                       System.Threading.CancellationToken cancelToken, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Retrieves the events of client/agreement checkout requests that were denied.
    /// </summary>
    IEnumerable<ClientEvent> GetDeniedCheckoutEvents(string packageName, bool isUser, DateTime startTime, DateTime endTime,
                                            System.Threading.CancellationToken cancelToken, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Gets the number of non-concurrent product hours per user in an activity list.
    /// </summary>
    IEnumerable<Activity> GetNonConcurrentLicenseActivity(DateTime startTime, DateTime endTime, TimeInterval intervalMode, System.Threading.CancellationToken cancelToken, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Gets the number of concurrent product hours per user in an activity list.
    /// </summary>
    IEnumerable<Activity> GetManagedConcurrentLicenseActivity(System.DateTime startTime, System.DateTime endTime, TimeInterval intervalMode, System.Threading.CancellationToken cancelToken, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Retrieves the number of hours used per time interval.
    /// </summary>
    IEnumerable<IntervalHours> GetHoursPerInterval(DateTime startTime, DateTime endTime, TimeInterval intervalMode, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Gets the user checkouts with the machine name that started it.
    /// This should be 1:1 because managed users cannot checkout without a machine agreement existing first (via permission requests).
    /// </summary>
    IEnumerable<ClientAssociationViaCheckout> GetManagedUserAssociationsViaCheckouts(DateTime startTime, DateTime endTime,
                                            System.Threading.CancellationToken cancelToken, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Gets the last retrieved set of licensing information for the provided package.
    /// </summary>
    IEnumerable<LicenseInUse> GetCurrentlyInUse(string packageName, TimeZoneInfo timeZone = null);

    /// <summary>
    /// Retrieves the last known licese info for a package.
    /// If no licenses are known about for the package, this returns null.
    /// </summary>
    LicenseInfo GetLicenseInfo(string packageName);

    /// <summary>
    /// Retrives all the component checkins and checkouts between the two provided dates.
    /// </summary>
    IEnumerable<ComponentCheckInOrOutEvent> GetComponentCheckInAndOutEvents(DateTime? startTime, DateTime? endTime, System.Threading.CancellationToken cancelToken,
                                                                         TimeZoneInfo timeZone = null);
  }
}
