using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace TELRAVIK.VLM.LoggingEngine
{
   /// <summary>
   /// Class that serves as the diagnostic logging tool within the VLM Logging Engine
   /// </summary>
   public sealed class Logger
   {
      #region Object Members and Constructor

      private string logFilePath;

      private readonly Process currentProcess = Process.GetCurrentProcess();
      /// <summary>
      /// The level comes from the registry once per process. A later registry change takes effect
      /// only after a restart.
      /// </summary>
      private readonly Lazy<LogType> logLevel = new Lazy<LogType>(GetCurrentLogLevel);

      private Logger()
      {
         // The log path is fixed here, once. A later change to the CommonAppDataPath setting does
         // not move this process's log.
         InitializeLogFilePath();
      }

      private LogType LogLevel { get { return logLevel.Value; } }

      #endregion

      #region Static Members

      /// <summary>
      /// Lazy&lt;T&gt; is thread-safe by default, so only one Logger is built even when the first
      /// log calls race.
      /// </summary>
      private static readonly Lazy<Logger> LazyInstance = new Lazy<Logger>(() => new Logger());

      private static Logger Instance { get { return LazyInstance.Value; } }

      #endregion

      #region Public Static Methods

      /// <summary>
      /// Flags that can be used as LogType flags
      /// </summary>
      public enum LogType : int
      {
         /// <summary>
         /// Indicates that method calls and other verbose information while the LoggingEngine is running.
         /// </summary>
         Trace = 0,
         /// <summary>
         /// Indicates that information logs are allowed
         /// </summary>
         Info,
         /// <summary>
         /// Indicates that logs should occur when asserts are false
         /// </summary>
         Assert,
         /// <summary>
         /// Indicates that error has occurred during logging operations
         /// </summary>
         Error,
         /// <summary>
         /// Indicates that exception has occurred during logging operations
         /// </summary>
         Exception,
         /// <summary>
         /// Indiciates that there should be no logging
         /// </summary>
         None
      }

      /// <summary>
      /// Given a condition, will log an assert if condition is false
      /// </summary>
      /// <param name="condition">Condition to assert</param>
      /// <param name="format">Format string to write to the log</param>
      /// <param name="parameters">Arguments that fit into the format string if needed</param>
      public static void LogAssert(bool condition, string format, params object[] parameters)
      {
         // Only a false condition is logged. A true assertion costs nothing beyond this check.
         if (!condition)
            Log(LogType.Assert, format, parameters);
      }

      /// <summary>
      /// Logs an error
      /// </summary>
      /// <param name="format">Format string to write to the log</param>
      /// <param name="parameters">Arguments that fit into the format string if needed</param>
      public static void LogError(string format, params object[] parameters)
      {
         Log(LogType.Error, format, parameters);
      }

      /// <summary>
      /// Logs an exception
      /// </summary>
      /// <param name="format">Format string to write to the log</param>
      /// <param name="parameters">Arguments that fit into the format string if needed</param>
      public static void LogException(string format, params object[] parameters)
      {
         Log(LogType.Exception, format, parameters);
      }

      /// <summary>
      /// Logs an exception attempting to extract sql ce errors exactly
      /// </summary>
      /// <param name="message">Friendly error message</param>
      /// <param name="exception">Exception object</param>
      public static void LogException(string message, Exception exception)
      {
         if (exception is SqlCeException sqlCeException)
         {
            message += InvariantFormat(" Details: {0}" + Environment.NewLine +
                                       "SQL CE Errors:" + Environment.NewLine +
                                       "{1}", exception, AggregateSqlCeErrors(sqlCeException));
         }
         else
         {
            message += " Details: " + exception;
         }
         // No parameters are passed, so the combined message never goes through String.Format.
         // Braces in the exception text stay literal.
         Log(LogType.Exception, message);
      }

      /// <summary>
      /// Logs an informational message
      /// </summary>
      /// <param name="format">Format string to write to the log</param>
      /// <param name="parameters">Arguments that fit into the format string if needed</param>
      public static void LogInfo(string format, params object[] parameters)
      {
         Log(LogType.Info, format, parameters);
      }

      /// <summary>
      /// Trace method for writing verbose tracing messages.
      /// </summary>
      /// <param name="format">Format string to write to the log</param>
      /// <param name="parameters">Arguments that fit into the format string if needed</param>
      public static void Trace(string format, params object[] parameters)
      {
         Log(LogType.Trace, format, parameters);
      }

      /// <summary>
      /// All public log methods end here. Any failure is swallowed and that line is lost, including
      /// a bad format string or a null parameters array.
      /// </summary>
      private static void Log(LogType logType, string format, params object[] parameters)
      {
         try
         {
            // Levels are ordered by their enum values. With level Error, only Error and Exception
            // pass. No caller logs at None, so None suppresses everything.
            if (logType >= Instance.LogLevel)
            {
               // The process header must be written before the first entry that passes the filter.
               Instance.LogCurrentProcessInformationIfNeeded();

               // The caller's format is joined into the line before formatting. The timestamp and
               // "[Type]" tag contain no braces, so they pass through String.Format unchanged.
               var fields = new[] { FormatDateTime(DateTime.Now), "[" + logType + "]", format };
               var logLine = String.Join(LoggerSeparator, fields);

               // Formatting is skipped when there are no arguments, so a plain message with
               // literal braces is written as is.
               Instance.WriteToLog(parameters.Length > 0 ? InvariantFormat(logLine, parameters) : logLine);
            }
         }
         catch (Exception)
         {
            // Silently eat exceptions...
         }
      }

      private static string InvariantFormat(string format, params object[] parameters)
      {
         return String.Format(CultureInfo.InvariantCulture, format, parameters);
      }

      private static string FormatDateTime(DateTime dateTime)
      {
         // The timestamp is local time with a 24-hour clock and no zone offset.
         return dateTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Returns one "Message(Native Error: N)" line per SQL CE error, or an empty string.
      /// </summary>
      private static string AggregateSqlCeErrors(SqlCeException sqlCeException)
      {
         var aggregateSqlCeErrors = string.Empty;
         try
         {
            var formattedSqlCeErrors = new List<string>();
            foreach (SqlCeError error in sqlCeException.Errors)
            {
               formattedSqlCeErrors.Add(error.Message + "(Native Error: " + error.NativeError + ")");
            }

            // The result is assigned only after the whole loop. A failure partway through yields
            // an empty string, not a partial list.
            aggregateSqlCeErrors = String.Join(Environment.NewLine, formattedSqlCeErrors);
         }
         catch (Exception)
         {
            // Silently eat any unexpected exceptions in our diagnostics instrumentation...
         }
         return aggregateSqlCeErrors;
      }

      private static LogType GetCurrentLogLevel()
      {
         var logLevelString = GetStringValueFromVlmRegistry(VlmLogLevelValueName);

         // Matching ignores case. A missing or non-string value gives null and falls to the
         // default.
         switch (logLevelString?.ToUpperInvariant())
         {
            case "NONE":
               return LogType.None;
            case "EXCEPTION":
               return LogType.Exception;
            case "ERROR":
               return LogType.Error;
            case "ASSERT":
               return LogType.Assert;
            case "INFO":
               return LogType.Info;
            case "TRACE":
               return LogType.Trace;
            case "VERBOSE":
               // VERBOSE is accepted as another name for TRACE.
               return LogType.Trace;
            default:
               return LogType.Info;
         }
      }

      /// <summary>
      /// The folder of the log and of the primary database: the CommonAppDataPath setting, read at each use.
      /// </summary>
      internal static string CommonAppDataPath
      {
         get
         {
            // A non-string registry value reads as null, so the default folder under
            // CommonApplicationData is used instead.
            return GetStringValueFromVlmRegistry(VlmLogFileDirValueName)
                                       ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                          DefaultVlmLogFileCompanyDir, DefaultVlmLogFileProductDir);
         }
      }

      private static string GetStringValueFromVlmRegistry(string valueName)
      {
         string registryValue = null;
         try
         {
            // Registry.GetValue returns null when the key is missing, and the given default (null
            // here) when the value is missing.
            var value = Registry.GetValue(VlmKey, valueName, registryValue);
            registryValue = value as string;
         }
         catch (Exception)
         {
            //silently eat errors reading registry
         }

         return registryValue;
      }

      #endregion

      #region Instance Methods

      /// <summary>
      /// The file is opened and closed for every message, so nothing is buffered between calls.
      /// File.AppendText creates the file, but not its directory. A missing directory throws, and
      /// Log swallows it.
      /// </summary>
      private void WriteToLog(string message)
      {
         // The lock is static, so it serializes writers within this process only, not across
         // processes.
         lock (WriteLock)
         {
            using (var logFile = File.AppendText(logFilePath))
            {
               logFile.WriteLine(message);
            }
         }
      }

      /// <summary>
      /// The log is named after the process, e.g. a process "Foo" logs to Foo.log. If the directory
      /// can't be resolved, the fallback is a path built from a new temp file's name with that
      /// suffix.
      /// </summary>
      private void InitializeLogFilePath()
      {
         string logFileNamePrefix = currentProcess.ProcessName + LogFileExtension;

         try
         {
            var loggingDirectoryPath = CommonAppDataPath;

            logFilePath = Path.Combine(loggingDirectoryPath, logFileNamePrefix);
         }
         catch (Exception)
         {
            // Silently eat any unexpected exceptions in our diagnostics instrumentation,
            // will try to default to temp directory

            logFilePath = Path.GetTempFileName() + logFileNamePrefix;
         }
      }

      /// <summary>
      /// Will log current process information if it hasn't been logged yet
      /// </summary>
      private void LogCurrentProcessInformationIfNeeded()
      {
         // Monitor locks are reentrant, so taking WriteLock again inside WriteToLog on this thread
         // does not deadlock.
         lock (WriteLock)
         {
            if (!processInformationLogged)
            {
               LogCurrentProcessInformation();
               processInformationLogged = true;
            }
         }
      }

      private void LogCurrentProcessInformation()
      {
         try
         {
            var processName = currentProcess.ProcessName;
            var bitness = Environment.Is64BitProcess ? "64 bit" : "32 bit";
            var startTime = FormatDateTime(currentProcess.StartTime);
            var fileVersionInfo = currentProcess.MainModule.FileVersionInfo;

            var processInfo = new[]
            {
               SeparatorLine,
               InvariantFormat("Name: {0} ({1})", processName, bitness),
               InvariantFormat("CommandLine Arguments: {0}", GetCommandLineArguments()),
               InvariantFormat("File Version: {0}", fileVersionInfo.FileVersion),
               InvariantFormat("Product Version: {0}", fileVersionInfo.ProductVersion),
               InvariantFormat("Start Time: {0}", startTime),
               SeparatorLine,
            };

            WriteToLog(String.Join(Environment.NewLine, processInfo));
         }
         catch (Exception)
         {
            // Silently eat any unexpected exceptions in our diagnostics instrumentation...
         }
      }

      private string GetCommandLineArguments()
      {
         try
         {
            var args = Environment.GetCommandLineArgs();
            // Only the executable's file name is kept, without its directory. Arguments are joined
            // by single spaces, so boundaries inside quoted arguments are not preserved.
            args[0] = Path.GetFileName(args[0]);

            return String.Join(LoggerSeparator, args);
         }
         catch (Exception)
         {
            // Silently eat any unexpected exceptions in our diagnostics instrumentation,
            return string.Empty;
         }
      }

      #endregion

      private readonly static object WriteLock = new object();

      private bool processInformationLogged;

      private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
      private const string VlmLogLevelValueName = "LogLevel";
      private const string VlmLogFileDirValueName = "CommonAppDataPath";
      private const string DefaultVlmLogFileCompanyDir = "National Instruments";
      private const string DefaultVlmLogFileProductDir = "Volume License Manager";
      private const string LogFileExtension = ".log";
      private const string SeparatorLine = "=========================================";

      private static readonly string LoggerSeparator = " ";
      private static readonly string VlmKey =
         @"HKEY_LOCAL_MACHINE\SOFTWARE\National Instruments\Volume License Manager";
   }
}
