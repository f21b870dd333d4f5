namespace TELRAVIK.VLM.LoggingEngine
{
  /// <summary>
  /// Enumeration describing the licensing model of a license.
  /// </summary>
  public enum LicenseModel
  {
    /// <summary>
    /// A computer based license
    /// </summary>
    ComputerBased = 0,

    /// <summary>
    /// A user based license.
    /// </summary>
    UserBased,
    
    /// <summary>
    /// A computer based concurrent license.
    /// </summary>
    ComputerBasedConcurrent,

    /// <summary>
    /// A user based concurrent license.
    /// </summary>
    UserBasedConcurrent,

    /// <summary>
    /// An unmanaged concurrent license
    /// </summary>
    UnmanagedConcurrent,
  }

  /// <summary>
  /// Enumeration describing possible results of a log file generation operation
  /// </summary>
  public enum GenerateAgreementLogResult
  {
    /// <summary>
    /// The operation succeeded.
    /// </summary>
    Success = 0,

    /// <summary>
    /// The operation failed to generate the log because the supplied start and end times represent too much data to stream. The usage data is too large.
    /// </summary>
    RangeTooLarge,

    /// <summary>
    /// A general error occurred.
    /// </summary>
    GeneralError,

    /// <summary>
    /// The operation was canceled.
    /// </summary>
    Canceled,
  }
}
