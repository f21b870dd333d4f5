using System.Collections.Generic;

namespace TELRAVIK.VLM.LoggingEngine
{
  /// <summary>
  /// A contract that can generate an agreement log containing usage data and data about a lending library.
  /// </summary>
  public interface IAgreementLogGenerator
  {
    /// <summary>
    /// When generating an agreement log, the timestamp of the info is the current time. This retrieves the current info
    /// to allow someone to present it before attempting to generate the log.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
      Justification = "The method does not just get the state")]
    ContractInfo GetCurrentContractInfo();

    /// <summary>
    /// Generates the overall agreement log into the provided file path. This does not contain specific license data usage.
    /// </summary>
    /// <returns>Returns success if the file was created successfully.</returns>
    GenerateAgreementLogResult GenerateFullAgreementLog(string filePath, System.DateTime startTimeUtc, System.DateTime endTimeUtc, AdminInfo adminInfo, IEnumerable<CustomFieldInfo> customFieldInfos,
                                                          IEnumerable<Client> clients, System.Threading.CancellationToken cancelToken);

    /// <summary>
    /// Generates a more limited log file containing only the data about the most recent time frame for that file.
    /// </summary>
    /// <returns>Returns success if the file was created successfully.</returns>
    GenerateAgreementLogResult GeneratePartialAgreementLog(string filePath, AdminInfo adminInfo, IEnumerable<CustomFieldInfo> customFieldInfos,
                                                         IEnumerable<Client> clients, System.Threading.CancellationToken cancelToken);

    /// <summary>
    /// Converts an existing agreement XML log into a database file. This only contains usage data and not data about the lending library.
    /// </summary>
    GenerateAgreementLogResult ConvertXmlLogToDatabase(string agreementXmlLogPath, string agreementDatabasePath, System.Threading.CancellationToken cancelToken);
    }
}
