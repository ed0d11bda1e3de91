/*
 * Writes timestamped log lines from named sources into one log file per process, created under the
 * roaming application-data folder. The static constructor runs in a fixed order: it creates the
 * source map, registers the "Logging" source, creates the current file, and then prunes older
 * files. Each Log instance formats a line and hands it to one static writer that all instances
 * share. That writer opens lazily in append mode and flushes after each line. Write failures are
 * swallowed, so logging never throws to callers.
 */
using DORMETRO.QSB4WindowsDesktop.Source.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DORMETRO.QSB4WindowsDesktop.Logging
{
    /// <summary>
    /// Orders by timestamp first and by PID only on a tie, so the SortedDictionary in DeleteOldLogs
    /// ends with the newest file.
    /// </summary>
    internal class DateTimePid : IComparable<DateTimePid>
    {
        internal DateTimePid(DateTime dateTime, int pid)
        {
            DateTime = dateTime;
            Pid = pid;
        }

        internal DateTime DateTime { get; }
        internal int Pid { get; }

        public int CompareTo(DateTimePid other)
        {
            var comp = DateTime.CompareTo(other.DateTime);
            if (comp == 0)
            {
                comp = Pid.CompareTo(other.Pid);
            }
            return comp;
        }
    }

    public class Log
    {
        private static readonly FileInfo LogFile;

        private static StreamWriter _streamWriter;
        private static readonly Dictionary<string, Log> LogsBySource;
        private static readonly Log Logging;
        private readonly string _source;

        /// <summary>
        /// The map must exist before ForSource runs. LogFile must be set before DeleteOldLogs,
        /// because its LogInfo calls write to that file.
        /// </summary>
        static Log()
        {
            LogsBySource = new Dictionary<string, Log>();
            Logging = ForSource("Logging");
            LogFile = GetLogFile();
            DeleteOldLogs();
        }

        private Log(string source)
        {
            _source = source;
        }

        private static void DeleteOldLogs()
        {
            var dirInfo = GetLogFolder();
            Logging.LogInfo(new string('*', 80));
            Logging.LogInfo("Initializing logging. The application log file is located at " + LogFile.FullName);
            Logging.LogInfo("Cleaning up old logs. Keeping the most recent 7 days worth.");
            var dateTimePidFileInfo = new SortedDictionary<DateTimePid, FileInfo>();
            // The current file was just created by GetLogFile, so the newest matched entry is
            // usually this process's own log.
            foreach (var fileInfo in dirInfo.EnumerateFiles())
            {
                // Match is not anchored, so a "qms_log_..." name matches through its "log_" part.
                // Files with other names are left alone.
                var rx = new Regex(@"log_(\d{4})(\d{2})(\d{2})_(\d{2})(\d{2})(\d{2})_PID(\d+)\.(txt|log)", RegexOptions.IgnoreCase);
                var mc = rx.Match(fileInfo.Name);
                if (mc.Success)
                {
                    var year = int.Parse(mc.Groups[1].Value);
                    var month = int.Parse(mc.Groups[2].Value);
                    var day = int.Parse(mc.Groups[3].Value);
                    var hour = int.Parse(mc.Groups[4].Value);
                    var minute = int.Parse(mc.Groups[5].Value);
                    var second = int.Parse(mc.Groups[6].Value);
                    var pid = int.Parse(mc.Groups[7].Value);
                    var dtp = new DateTimePid(new DateTime(year, month, day, hour, minute, second), pid);
                    dateTimePidFileInfo[dtp] = fileInfo;
                }
            }

            var deletedAny = false;
            var newestLog = dateTimePidFileInfo.Keys.LastOrDefault();
            if (newestLog != null)
            {
                // The window is measured from the newest file, not from the clock. If the newest
                // file is stamped day 20 at 10:00, then files stamped before day 13 at 10:00 are
                // deleted.
                var oldestKeepDate = newestLog.DateTime.AddDays(-7);
                foreach (var dtp in dateTimePidFileInfo.Keys.Where(dtp => dtp.DateTime < oldestKeepDate))
                {
                    var fileInfo = dateTimePidFileInfo[dtp];
                    Logging.LogInfo("Deleting old log file " + fileInfo.Name);
                    try
                    {
                        // The loop removes files only, never dictionary entries, so enumerating
                        // Keys stays valid.
                        fileInfo.Delete();
                        deletedAny = true;
                    }
                    catch (Exception ex)
                    {
                        Logging.LogWarning("Could not delete old log file " + fileInfo.Name + ": " + ex.Message);
                    }
                }
            }

            if (!deletedAny)
            {
                Logging.LogInfo("No old logs to delete.");
            }
        }

        /// <summary>
        /// Returns one shared instance per distinct source string, using ordinal, case-sensitive
        /// lookup.
        /// </summary>
        public static Log ForSource(string source)
        {
            LogsBySource.TryGetValue(source, out var log);
            if (log == null)
            {
                log = new Log(source);
                LogsBySource[source] = log;
            }
            return log;
        }

        public void LogInfo(string message)
        {
            LogMessage("info", message);
        }

        public void LogWarning(string message)
        {
            LogMessage("Warning", message);
        }

        public void LogError(string message, Exception exception)
        {
            LogMessage("ERROR", message, exception);
        }

        private string FormatMessage(string level, string message, Exception exception)
        {
            // Uses local time, while the message body is transformed below.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            if (exception != null)
            {
                // The exception text is appended before the transform, so it goes through
                // EncryptMessage together with the message.
                message = message + ":\r\n" + exception;
            }
            var version = QmsbApplication.AppVersionShort;
            message = DORMETRO.QSB4WindowsDesktop.Utils.Util.EncryptMessage(message); // encrypt all log messages
            return timestamp + " " + version + " RELEASE " + _source + " " + level + ": " + message;
        }

        private void LogMessageToFile(string message)
        {
            try
            {
                // The writer is static, so it is opened once and reused by every source.
                if (_streamWriter == null)
                {
                    _streamWriter = File.AppendText(LogFile.FullName);
                }
                _streamWriter.WriteLine(message);
                // Flushing after each line keeps the written lines on disk if the process ends
                // without closing the writer.
                _streamWriter.Flush();
            }
            catch (Exception)
            {
            }
        }

        public static DirectoryInfo GetLogFolder()
        {
            var parent = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // CreateSubdirectory returns the existing folder when it is already there.
            return parent.CreateSubdirectory("qms_logs");
        }

        public static string GetLogFileSuffix()
        {
            var pid = Process.GetCurrentProcess().Id;
            // The process start time stays the same for the process's life, so every call gives
            // the same name. Starting at 14:05:09 with PID 1234 gives "..._140509_PID1234.log".
            var startTime = Process.GetCurrentProcess().StartTime;
            var timestamp = startTime.ToString("yyyyMMdd_HHmmss");
            return $"{timestamp}_PID{pid}.log";
        }

        private static FileInfo GetLogFile()
        {
            var suffix = GetLogFileSuffix();
            var fileName = $"qms_log_{suffix}";
            var res = new FileInfo(Path.Combine(GetLogFolder().FullName, fileName));
            // CreateText creates the file, or empties it if it exists, and the handle is closed at
            // once. Later writes reopen it in append mode.
            using (res.CreateText()) { }
            return res;
        }

        private void LogMessage(string level, string message, Exception exception = null)
        {
            var messageFormatted = FormatMessage(level, message, exception);
            try
            {
                LogMessageToFile(messageFormatted);
            }
            catch (Exception) { }
        }
    }
}
