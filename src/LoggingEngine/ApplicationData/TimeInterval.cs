namespace TELRAVIK.VLM.LoggingEngine
{
  /// <summary>
  /// When requesting usage data, how to break up the data into chunks of time.
  /// </summary>
  public enum TimeInterval
  {
    /// <summary>
    /// The data is broken up into day groups.
    /// </summary>
    Daily = 0,

    /// <summary>
    /// The data is broken up into month groups.
    /// </summary>
    Monthly,
  }
}
