/*
 * Writes timestamped, level-tagged lines to a .log file beside the plugin assembly. The first Log
 * call runs Init, which builds the file path from the executing assembly's location. Each later
 * call formats one line from the time, the revision, the level tag, the calling method and the
 * VideoOS environment type, then appends it under a shared lock. Info messages are dropped unless
 * debug messages are enabled, and a failed append is swallowed rather than passed to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace CalroVan
{
    public static class Logger
    {
        /// <summary>
        /// Indexed by the LogMsgType ordinal, so Info and Trace share the INFO tag; the order must
        /// match the enum.
        /// </summary>
        private static readonly String[] _msgType = { "|  INFO   |", "|  INFO   |", "| WARNING |", "|  ERROR  |" };
        private const String _LOG_FILE_NAME_EXT = ".log";
        private static string _logFilePath = String.Empty;
        private static bool _isInitialized = false;
        private static string APP_REVISION = "1.0.1.0";
        private const String DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff ";
        private static readonly object _fileLock = new object();

        public enum LogMsgType
        {
            Info,    // verboso
            Trace,   // verboso
            Warning, // caso anomalo
            Error    // raro
        }

        public static void Log(LogMsgType msgType, String text)
        {
            if (!_isInitialized) Init();

            // Maps any value cast into the enum outside Info..Error to Error, keeping the _msgType
            // index in range.
            if (msgType < LogMsgType.Info || msgType > LogMsgType.Error)
                msgType = LogMsgType.Error;

            // Only Info is filtered here; Trace, Warning and Error are still written.
            if (!KSDefinition.ShowDebugMessages && msgType == LogMsgType.Info)
                return;

            String environmentSuffix =
                " (" + VideoOS.Platform.EnvironmentManager.Instance.EnvironmentType.ToString() + ")";

            // Frame 1 is the method that called Log.
            MethodBase methodBase =
                new StackFrame(1).GetMethod();

            String callerName =
                methodBase.DeclaringType.FullName + "."
                + methodBase.Name
                + environmentSuffix;

            String logMessage =
                DateTime.Now.ToString(DateTimeFormat) + "| "
                + APP_REVISION + " "
                + _msgType[(int)msgType] + " "
                + callerName + " | "
                + text;

            try
            {
                // Keeps appends from concurrent threads in this process from interleaving.
                lock (_fileLock)
                {
                    File.AppendAllText(_logFilePath, logMessage + Environment.NewLine);
                }
            }
            catch
            {
                // tipo chiudilabocca se non si riesce a scrivnr sul file di log
            }
        }

        private static void Init(String logFilePath)
        {
            try
            {
                String logFileDir = Path.GetDirectoryName(logFilePath);
            }
            catch (Exception)
            {
                throw new Exception("Bad Log File Path: " + logFilePath);
            }

            _logFilePath = logFilePath;
            _isInitialized = true;
        }

        public static void Init()
        {
            String pluginFilePath =
                Assembly.GetExecutingAssembly().Location;

            String logFileDir =
                Path.GetDirectoryName(pluginFilePath);

            String logFileBaseName =
                Path.GetFileNameWithoutExtension(pluginFilePath);

            // For example, a plugin at dir\Plugin.dll logs to dir\Plugin.log.
            Init(logFileDir + Path.DirectorySeparatorChar + logFileBaseName + _LOG_FILE_NAME_EXT);
        }
    }
}
