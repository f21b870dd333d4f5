using System;

namespace TELRAVIK.VLM.LoggingEngine
{
  /// <summary>
  /// A writer of a form of licensing data to be kept by the server as well as developer usage data. This is
  /// to persist the types of data the server is known to require in one instance and then re-establish that understanding when the server is started again.
  /// </summary>
  public interface IServerDataWriter : IDisposable
  {
    /// <summary>
    /// Retrieves the current config settings XML the vendor daemon is to use.
    /// </summary>
    string GetVendorDaemonConfigXml();

    /// <summary>
    /// Removes checkouts that existed before the last restart that weren't properly logged as being checked back in.
    /// They are being removed by adding the checkin and checkout information again effectively adjusting the times to group them together.
    /// The count of each type of licensing checkout is not affected, just when it happened.
    /// As for components, the checkin and checkout is also adjusted, but the package associated with the checkout can no longer effect
    /// the seat count of a license, it therefore holds no relevant purpose after this function resolves any issues with otherwise orphaned components.
    /// So the package badkeeping is also adjusted to match the process.
    /// </summary>
    void CleanupStaleCheckouts();

    /// <summary>
    /// Logs the fact a client attempted to checkout the provided package and version with its settings.
    /// </summary>
    /// <param name="packageName">The package being checked out.</param>
    /// <param name="packageVersion">The version of the package being checked out.</param>
    /// <param name="clientInfo">Details about the client and how the checkout would be done.</param>
    void CheckoutAttempt(string packageName, string packageVersion, ClientInfo clientInfo);

    /// <summary>
    /// Logs the fact a client attempted to checkout the provided package and it failed.
    /// </summary>
    /// <param name="packageName">The package being checked out.</param>
    /// <param name="username">The username of the person checking out.</param>
    /// <param name="flexComputerName">The name of the machine the checkout originated from.</param>
    /// <param name="errorCode">The error code that caused the checkout to fail.</param>
    void CheckoutFailed(string packageName, string username, string flexComputerName, int errorCode);

    /// <summary>
    /// Logs the fact that a specific component was used.
    /// </summary>
    /// <param name="componentName">The name of the component.</param>
    /// <param name="componentVersion">The version of the component.</param>
    /// <param name="packageName">The parent package that checked out the component.</param>
    /// <param name="username">The username of the person on the client that originated the checkout.</param>
    /// <param name="flexComputerName">The name of the machine the checkout originated from.</param>
    void CheckoutComponent(string componentName, string componentVersion, string packageName, string username, string flexComputerName);

    /// <summary>
    /// Logs the fact that a parent package was checked back in meaning no other components should've been used.
    /// </summary>
    /// <param name="packageName">The parent package that checked out the component.</param>
    /// <param name="username">The username of the person on the client that originated the checkout.</param>
    /// <param name="flexComputerName">The name of the machine the checkout originated from.</param>
    void PackageCheckinEvent(string packageName, string username, string flexComputerName);

    /// <summary>
    /// Allows the server to check if it is time to archive todays tracking log and reset it for new activity.
    /// </summary>
    void ArchiveDataIfNeeded();

    /// <summary>
    /// Retrieves the time of the event with the provided Id if known.
    /// If not known (event hasn't occured yet) then null is returned.
    /// </summary>
    DateTime? GetEventTime(Guid eventId);

    /// <summary>
    /// Informs the database that the currently known event time was changed.
    /// </summary>
    void SetEventTime(Guid eventId, DateTime time);
  }
}
