using System;
using System.Linq;

namespace TELRAVIK.VLM.LoggingEngine
{
  /// <summary>
  /// Contains only the metadata that needs to be verified before importing a serial Vla file into the database
  /// </summary>
  public class VlaLogMetadata
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    public VlaLogMetadata(string serviceId, DateTime generationTimeUtc, DateTime startDateOfDataUtc, DateTime endDateOfDataUtc, Version vlmVersion)
    {
      // Values are stored as passed. Nothing here checks for null, converts the DateTime values to
      // UTC, or checks that the start precedes the end, so callers must supply them in that form.
      // Only this constructor sets these properties, so they stay fixed afterwards.
      ServiceId = serviceId;
      GenerationTimeUtc = generationTimeUtc;
      StartDateOfDataUtc = startDateOfDataUtc;
      EndDateOfDataUtc = endDateOfDataUtc;
      VlmVersion = vlmVersion;
    }

    /// <summary>
    /// The service id of the service the file originated from.
    /// </summary>
    public string ServiceId { get; private set; }

    /// <summary>
    /// The time in UTC the file was generated.
    /// </summary>
    public DateTime GenerationTimeUtc { get; private set; }

    /// <summary>
    /// The beginning of the time span the usage events in the file occured on.
    /// </summary>
    public DateTime StartDateOfDataUtc { get; private set; }

    /// <summary>
    /// The end of the time span that the usage events in the file occured on.
    /// </summary>
    public DateTime EndDateOfDataUtc { get; private set; }

    /// <summary>
    /// The version of VLM that generated the originating log file.
    /// </summary>
    public Version VlmVersion { get; private set; }
  }
}
